#version 330 core
// A full-screen quad given in clip space.
layout(location = 0) in vec3 vertexPositionIn;

out vec2 screenPos;

void main()
{
    screenPos = vertexPositionIn.xy;
    gl_Position = vec4(vertexPositionIn.xy, 0.0, 1.0);
}
