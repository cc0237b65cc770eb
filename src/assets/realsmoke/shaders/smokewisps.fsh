#version 330 core
in float along;
in float across;
in float strength;
in vec3 litColor;
in vec3 worldPos;
in vec3 noisePos;

uniform vec4 rgbaFogIn;
uniform float fogMinIn;
uniform float fogDensityIn;
uniform vec2 frameSize;
uniform sampler3D smokeNoiseVolume;
uniform float noiseVolumePeriod;

// The host's order-independent transparency targets.
layout(location = 0) out vec4 outAccu;
layout(location = 1) out vec4 outReveal;
layout(location = 2) out vec4 outGlow;

void main()
{
    // Fades in above the base and out towards the tip, and softly to both edges.
    float fade = smoothstep(0.0, 0.15, along) * (1.0 - smoothstep(0.55, 1.0, along));
    float edge = 1.0 - abs(across);
    float grain = clamp(0.7 + 0.5 * texture(smokeNoiseVolume, noisePos / noiseVolumePeriod).r, 0.0, 1.0);
    float alpha = 0.5 * strength * fade * edge * grain;
    if (alpha <= 0.002) discard;

    float distanceToEye = length(worldPos);
    float fog = clamp(fogMinIn + 1.0 - 1.0 / exp(distanceToEye * fogDensityIn), 0.0, 1.0);
    vec3 color = mix(litColor, rgbaFogIn.rgb, fog);

    float depth = gl_FragCoord.z / gl_FragCoord.w;
    float weight = alpha * clamp(0.03 / (1e-5 + pow(depth / 200.0, 4.0)), 1e-2, 3e3);
    outAccu = vec4(color * alpha, alpha) * weight;
    outReveal = vec4(alpha);
    outGlow = vec4(0.0);
}
