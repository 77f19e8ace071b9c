/*
 * Post-processing stack settings for a custom effect, registered to DesaturerRenderer to run after
 * the stack and allowed in the scene view. It exposes the desaturation amount, the depth cutoff
 * where the effect begins, and how steeply it ramps up.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

[Serializable]
[PostProcess(typeof(DesaturerRenderer), PostProcessEvent.AfterStack, "Custom/Desaturer", true)]
public sealed class Desaturer : PostProcessEffectSettings
{
    [Tooltip("Desaturer effect intensity.")]
    [Range(0f, 1f)]
    public FloatParameter desaturation = new FloatParameter { value = 0.5f };

    [Tooltip("Move the depth at which the effect starts.")]
    [Range(-1f, 1f)]
    public FloatParameter cutoff = new FloatParameter { value = 0.2f };

    [Tooltip("Change how quickly the effect reaches its peak.")]
    [Range(.1f, 20f)]
    public FloatParameter intensity = new FloatParameter { value = 1f };
}
