#version 330 core
// A wisp: the ribbon bent and swayed along its height. Locations follow the mesh's parts in upload
// order: the ribbon has positions, then UVs (unused), then the three per-instance float attributes.
layout(location = 0) in vec3 vertexPositionIn;   // x: edge, -1 or 1; y: along the wisp, 0 base to 1 tip
layout(location = 1) in vec2 uvIn;               // the ribbon's UVs, unused
layout(location = 2) in vec3 offsetIn;           // wisp base - eye
layout(location = 3) in vec4 shapeIn;            // height, width, seed, strength
layout(location = 4) in vec4 lightIn;            // light channels, 0..1

uniform mat4 projectionMatrix;
uniform mat4 modelViewMatrix;
uniform vec3 rgbaAmbientIn;
uniform float swayAmplitude;
uniform float swayWavelengths;
uniform float secondarySwayShare;
uniform float secondarySwayRatio;
uniform float depthSwayRatio;
uniform float widenTowardTip;
uniform float noiseTime;

out float along;
out float across;
out float strength;
out vec3 litColor;
out vec3 worldPos;
out vec3 noisePos;

void main()
{
    along = vertexPositionIn.y;
    across = vertexPositionIn.x;
    float height = shapeIn.x;
    float phase = shapeIn.z * 6.2831853;
    float wave = 6.2831853 * swayWavelengths * along;
    // The base stays put; the sway grows towards the tip.
    float amplitude = swayAmplitude * height * along;
    float sideways = amplitude * (sin(wave - noiseTime * 1.3 + phase)
        + secondarySwayShare * sin(wave * secondarySwayRatio - noiseTime * 2.1 + phase * 2.0));
    float depthwise = amplitude * sin(wave * depthSwayRatio - noiseTime * 0.9 + phase * 3.0);
    vec3 centre = offsetIn + vec3(sideways, along * height, depthwise);
    // The ribbon's width lies across the view.
    vec3 side = cross(vec3(0.0, 1.0, 0.0), centre);
    side = length(side) > 1e-4 ? normalize(side) : vec3(1.0, 0.0, 0.0);
    worldPos = centre + side * across * shapeIn.y * (1.0 + widenTowardTip * along);

    noisePos = vec3(across * 0.5 + shapeIn.z * 16.0, along * height * 2.0 - noiseTime * 0.6, shapeIn.z * 7.0);
    strength = shapeIn.w;
    litColor = vec3(0.6) * clamp(lightIn.rgb + rgbaAmbientIn * lightIn.a, 0.0, 1.0);
    gl_Position = projectionMatrix * modelViewMatrix * vec4(worldPos, 1.0);
}
