#version 330 core
// The wall in its vertex colour, fading toward the top edge (v is 1 at the bottom) and pulsing
// slowly.
in vec2 uv;
in vec4 rgba;

uniform float time;

out vec4 outColor;

void main()
{
    outColor = vec4(rgba.rgb, rgba.a * uv.y * (0.75 + 0.25 * sin(time * 2.0)));
}
