#version 330 core
// The haze of the smoke the eye stands in: per pixel, the view ray's optical depth through the
// faded spheres up to the scene, tinted by them and lit by the light at the eye.
in vec2 screenPos;

uniform mat4 inverseProjection;
uniform mat4 inverseView;
uniform vec3 noiseOrigin;        // the camera position wrapped into one noise period, in blocks
uniform float noiseScale;        // noise cells per block
uniform vec3 lightAtEye;
uniform int fadedParticleCount;
uniform vec4 fadedSpheres[32];   // centre - camera position, radius
uniform vec4 fadedTints[32];     // rgb, hidden share
uniform sampler3D smokeNoiseVolume;
uniform sampler2D depthTex;
uniform float noiseVolumePeriod;
uniform float noiseTime;

out vec4 outColor;

const float extinctionPerBlock = 0.9;
const float reachBlocks = 10.0;

vec3 unproject(float depth)
{
    vec4 view = inverseProjection * vec4(screenPos, depth * 2.0 - 1.0, 1.0);
    return (inverseView * vec4(view.xyz / view.w, 1.0)).xyz;
}

void main()
{
    vec3 eye = (inverseView * vec4(0.0, 0.0, 0.0, 1.0)).xyz;
    vec3 ray = unproject(texture(depthTex, screenPos * 0.5 + 0.5).r) - eye;
    float sceneDistance = length(ray);
    vec3 direction = ray / max(sceneDistance, 1e-4);
    float farthest = min(sceneDistance, reachBlocks);

    float opticalDepth = 0.0;
    vec3 tint = vec3(0.0);
    for (int i = 0; i < fadedParticleCount && i < 32; i++) {
        vec3 toCenter = fadedSpheres[i].xyz - eye;
        float along = dot(toCenter, direction);
        float missSquared = dot(toCenter, toCenter) - along * along;
        float radiusSquared = fadedSpheres[i].w * fadedSpheres[i].w;
        if (missSquared >= radiusSquared) continue;
        float halfChord = sqrt(radiusSquared - missSquared);
        float entry = max(along - halfChord, 0.0);
        float leave = min(along + halfChord, farthest);
        if (leave <= entry) continue;
        // World-anchored noise at the chord's middle breaks the haze up.
        vec3 middle = noiseOrigin + eye + direction * (0.5 * (entry + leave));
        float grain = texture(smokeNoiseVolume, (middle * noiseScale + vec3(0.0, noiseTime * 0.05, 0.0)) / noiseVolumePeriod).r;
        float depth = (leave - entry) * extinctionPerBlock * fadedTints[i].w * clamp(1.0 + 0.4 * grain, 0.2, 1.8);
        opticalDepth += depth;
        tint += fadedTints[i].rgb * depth;
    }
    if (opticalDepth <= 0.0) discard;
    outColor = vec4(tint / opticalDepth * lightAtEye, 1.0 - exp(-opticalDepth));
}
