#version 330 core
// The battle zone's ring wall: world-space vertices, moved by the model matrix to sit relative to
// the camera.
layout(location = 0) in vec3 vertexPositionIn;
layout(location = 1) in vec2 uvIn;
layout(location = 2) in vec4 rgbaIn;

uniform mat4 projectionMatrix;
uniform mat4 viewMatrix;
uniform mat4 modelMatrix;

out vec2 uv;
out vec4 rgba;

void main()
{
    uv = uvIn;
    rgba = rgbaIn;
    gl_Position = projectionMatrix * viewMatrix * modelMatrix * vec4(vertexPositionIn, 1.0);
}
