/*
 * Provides a custom EvolvingNatFloat transform. Register uses reflection to write a delegate into
 * the library's private static transfuncs array at slot 18, and Create builds an EvolvingNatFloat
 * that selects that slot. Because of the registered flag, only the first transform passed is ever
 * stored; later calls reuse it.
 */
using System;
using System.Reflection;
using Vintagestory.API.MathTools;

namespace RealSmoke;

public static class CustomEvolvingNatFloat
{
    private static readonly int CUSTOM_INDEX = 18;
    private static bool registered = false;
    public static EvolvingNatFloat Create(Func<float, float, float, float> transform, float factor, float? maxValue = null)
    {
        Register(transform);

        var evolvingFloat = new EvolvingNatFloat((EnumTransformFunction)CUSTOM_INDEX, factor);

        if (maxValue.HasValue)
        {
            // The maximum is applied through the private setMax method via reflection.
            typeof(EvolvingNatFloat).GetMethod("setMax", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(evolvingFloat, new object[] { maxValue });
        }

        return evolvingFloat;
    }

    private static void Register(Func<float, float, float, float> transform)
    {
        if (registered)
            return;

        var transfuncs = (Delegate[])typeof(EvolvingNatFloat)
            .GetField("transfuncs", BindingFlags.NonPublic | BindingFlags.Static)
            .GetValue(null);

        transfuncs[CUSTOM_INDEX] = new TransformFunction((first, factor, seq) => transform(first, factor, seq));
        registered = true;
    }

    public static EvolvingNatFloat CreateSinusoidal(float maximumValue, float frequency = 1)
    {
        return Create((first, factor, seq) =>
        {
            double tmv = seq * frequency;
            // Computes sin²(π·t − 0.05)·t with t = seq × frequency. For example, seq 0.5 and
            // frequency 1 give about 0.9975 × 0.5 ≈ 0.499, which is then scaled by factor.
            var transformed = Math.Pow(Math.Sin((Math.PI * tmv) - .05), 2) * tmv;
            if (transformed < 0)
            {
                transformed = 0;
            }
            return (float)(transformed * factor);
        }, maximumValue, maximumValue);
    }
}
