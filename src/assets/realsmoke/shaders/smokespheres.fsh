#version 330 core
in vec3 worldPos;
in vec3 noisePos;
in vec4 tint;
flat in vec3 center;
flat in float radius;
flat in int occlusionMask;
flat in int contentLayer;
flat in int isSquare;

uniform vec4 rgbaFogIn;
uniform float fogMinIn;
uniform float fogDensityIn;
uniform vec2 frameSize;
uniform float nearPlane;
uniform float farPlane;
uniform vec3 eyePosition;          // the eye, relative to the camera position like worldPos
uniform vec3 cameraBlockFraction;  // camera position - floor(camera position)
uniform float hiddenBeyond;        // blocks past which the smoke at the eye hides a particle
uniform sampler3D smokeNoiseVolume;
uniform sampler2D depthTex;
uniform float noiseVolumePeriod;
uniform float noiseTime;

// The host's order-independent transparency targets.
layout(location = 0) out vec4 outAccu;
layout(location = 1) out vec4 outReveal;
layout(location = 2) out vec4 outGlow;

// The neighbour bit SphereParticleOcclusion.BitFor gives an offset; -1 for none.
int maskBit(ivec3 d)
{
    ivec3 a = abs(d);
    if (any(greaterThan(a, ivec3(1)))) return -1;
    int axes = a.x + a.y + a.z;
    if (axes == 1) {
        if (d.x != 0) return d.x > 0 ? 1 : 0;
        if (d.y != 0) return d.y > 0 ? 3 : 2;
        return d.z > 0 ? 5 : 4;
    }
    if (axes == 2) {
        if (d.x == 0) return 6 + (d.y > 0 ? 2 : 0) + (d.z > 0 ? 1 : 0);
        if (d.y == 0) return 10 + (d.x > 0 ? 2 : 0) + (d.z > 0 ? 1 : 0);
        return 14 + (d.x > 0 ? 2 : 0) + (d.y > 0 ? 1 : 0);
    }
    return -1;
}

float linearDepth(float depth)
{
    float z = depth * 2.0 - 1.0;
    return 2.0 * nearPlane * farPlane / (farPlane + nearPlane - z * (farPlane - nearPlane));
}

void main()
{
    // Parts of the sphere inside a fully solid neighbour cell are not drawn.
    ivec3 cell = ivec3(floor(worldPos + cameraBlockFraction)) - ivec3(floor(center + cameraBlockFraction));
    int bit = maskBit(cell);
    if (bit >= 0 && ((occlusionMask >> bit) & 1) != 0) discard;

    vec3 toEye = eyePosition - worldPos;
    float distanceToEye = length(toEye);
    // Thinner towards the silhouette, where the view crosses less of the sphere.
    float rim = isSquare != 0 ? 1.0 : clamp(dot(normalize(worldPos - center), toEye / max(distanceToEye, 1e-4)), 0.0, 1.0);
    float grain = texture(smokeNoiseVolume, (noisePos + vec3(0.0, noiseTime * 0.1, 0.0)) / noiseVolumePeriod)[contentLayer];
    grain = clamp(0.8 + 0.4 * grain, 0.0, 1.0);
    // As SphereParticleImmersion measures it: hidden within 1.25 radii of the eye, whole beyond 2.
    float hidden = 1.0 - smoothstep(1.25, 2.0, length(eyePosition - center) / max(radius, 1e-4));
    float fragmentDepth = linearDepth(gl_FragCoord.z);
    float sceneDepth = linearDepth(texture(depthTex, gl_FragCoord.xy / frameSize).r);
    float soft = clamp((sceneDepth - fragmentDepth) / max(radius, 0.05), 0.0, 1.0);
    float shown = 1.0 - smoothstep(hiddenBeyond * 0.8, hiddenBeyond, distanceToEye);

    float alpha = tint.a * rim * grain * (1.0 - hidden) * soft * shown;
    if (alpha <= 0.002) discard;
    float fog = clamp(fogMinIn + 1.0 - 1.0 / exp(distanceToEye * fogDensityIn), 0.0, 1.0);
    vec3 color = mix(tint.rgb, rgbaFogIn.rgb, fog);

    float weight = alpha * clamp(0.03 / (1e-5 + pow(fragmentDepth / 200.0, 4.0)), 1e-2, 3e3);
    outAccu = vec4(color * alpha, alpha) * weight;
    outReveal = vec4(alpha);
    outGlow = vec4(0.0);
}
