#version 330 core
// Sphere smoke, one instance per particle. Locations follow the mesh's parts in upload order:
// position, uv, colour, the per-instance flags, then the custom floats and the custom bytes.
layout(location = 0) in vec3 vertexPositionIn;   // on a radius-0.5 sphere, or a unit square in square mode
layout(location = 1) in vec2 uvIn;
layout(location = 2) in vec4 colorIn;            // white, unused
layout(location = 3) in int flags;               // the particle's vertex flags; glow in the low byte
layout(location = 4) in vec3 centerIn;           // sphere centre - camera position
layout(location = 5) in vec4 shapeIn;            // diameter, noise seed, occlusion mask, content layer
layout(location = 6) in vec4 spinIn;             // spin axis (unnormalised), spin angle
layout(location = 7) in vec4 lightIn;            // block light rgb, sunlight
layout(location = 8) in vec4 colorBgraIn;        // colour B, G, R, alpha
layout(location = 9) in vec4 highlightBgraIn;    // highlight B, G, R, share

uniform mat4 projectionMatrix;
uniform mat4 modelViewMatrix;
uniform vec3 rgbaAmbientIn;
uniform int squareParticles;

out vec3 worldPos;
out vec3 noisePos;
out vec4 tint;
flat out vec3 center;
flat out float radius;
flat out int occlusionMask;
flat out int contentLayer;
flat out int isSquare;

vec3 rotateAbout(vec3 v, vec3 axis, float angle)
{
    float c = cos(angle);
    float s = sin(angle);
    return v * c + cross(axis, v) * s + axis * dot(axis, v) * (1.0 - c);
}

void main()
{
    float diameter = shapeIn.x;
    vec3 local = vertexPositionIn;
    if (squareParticles != 0) {
        // Turned to face the camera: the view's right and up axes.
        vec3 right = vec3(modelViewMatrix[0][0], modelViewMatrix[1][0], modelViewMatrix[2][0]);
        vec3 up = vec3(modelViewMatrix[0][1], modelViewMatrix[1][1], modelViewMatrix[2][1]);
        local = right * vertexPositionIn.x + up * vertexPositionIn.y;
    }
    worldPos = centerIn + local * diameter;

    // The noise turns with the sphere's roll; the seed moves each particle to its own patch.
    vec3 axis = length(spinIn.xyz) > 0.0 ? normalize(spinIn.xyz) : vec3(0.0, 1.0, 0.0);
    noisePos = rotateAbout(local, axis, -spinIn.w) * 3.0 + vec3(shapeIn.y * 16.0);

    vec3 color = mix(colorBgraIn.zyx, highlightBgraIn.zyx, highlightBgraIn.w);
    vec3 light = clamp(lightIn.rgb + rgbaAmbientIn * lightIn.a, 0.0, 1.0);
    light = max(light, vec3(float(flags & 0xff) / 255.0));
    tint = vec4(color * light, colorBgraIn.w);

    center = centerIn;
    radius = diameter * 0.5;
    occlusionMask = int(shapeIn.z + 0.5);
    contentLayer = int(shapeIn.w + 0.5);
    isSquare = squareParticles;
    gl_Position = projectionMatrix * modelViewMatrix * vec4(worldPos, 1.0);
}
