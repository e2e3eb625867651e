#version 330 core
// A settlement's border wall: vertices around the notifier block, moved by the model matrix to sit
// relative to the camera.
layout(location = 0) in vec3 vertexPositionIn;
layout(location = 2) in vec4 rgbaIn;

uniform mat4 projectionMatrix;
uniform mat4 viewMatrix;
uniform mat4 modelMatrix;
uniform vec3 playerViewOffset;

out vec4 rgba;
out vec3 wallPos;
out vec3 fromPlayer;

void main()
{
    vec4 pos = modelMatrix * vec4(vertexPositionIn, 1.0);
    rgba = rgbaIn;
    wallPos = vertexPositionIn;
    fromPlayer = pos.xyz - playerViewOffset;
    gl_Position = projectionMatrix * viewMatrix * pos;
}
