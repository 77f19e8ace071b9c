/*
 * Declares serializable parameter-override wrappers so post-processing volume profiles can hold
 * and override a tonemap operator, depth-of-field focus and filter modes, and a layer mask.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.Rendering;

namespace BeautifyForPPS {
    #region Properties

    /// <summary>
    /// Serializable lets Unity store each override inside profile assets.
    /// </summary>
    [Serializable]
    public sealed class BeautifyTonemapOperatorParameter : ParameterOverride<BeautifyTonemapOperator> { };
    [Serializable]
    public sealed class BeautifyDoFFocusModeParameter : ParameterOverride<BeautifyDoFFocusMode> { };
    [Serializable]
    public sealed class BeautifyDoFFilterModeParameter : ParameterOverride<FilterMode> { };
    [Serializable]
    public sealed class BeautifyLayerMaskParameter : ParameterOverride<LayerMask> { };

    #endregion

}
