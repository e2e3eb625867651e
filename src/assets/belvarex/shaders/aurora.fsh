#version 330 core
// The wall glows between the border colours with the rune atlas drifting across it; each layer
// keeps its own alpha scaled by the border strength, and the wall fades out toward the reveal
// distance from the player.
in vec4 rgba;
in vec3 wallPos;
in vec3 fromPlayer;

uniform sampler2D runeTex;
uniform float time;
uniform vec4 color1;
uniform vec4 color2;
uniform vec4 color3;
uniform float visibleDistance;
uniform float strength;
uniform float gridDensity;
uniform float atlasColumns;
uniform float atlasRows;
uniform vec2 flowSpeed;
uniform vec2 uvScale;

out vec4 outColor;

void main()
{
    vec2 wallUv = vec2(wallPos.x + wallPos.z, wallPos.y) * gridDensity * uvScale + flowSpeed * time;
    float rune = texture(runeTex, fract(wallUv) / vec2(atlasColumns, atlasRows)).a;
    vec4 glow = mix(mix(color1, color2, 0.5 + 0.5 * sin(time + wallPos.y * 0.2)), color3, rune);
    float fade = 1.0 - smoothstep(visibleDistance * 0.5, visibleDistance, length(fromPlayer.xz));
    outColor = vec4(glow.rgb, glow.a * rgba.a * fade * strength);
}
