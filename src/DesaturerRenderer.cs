using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

/// <summary>
/// Draws the Desaturer effect: its settings go to the effect's shader, then one full-screen pass.
/// </summary>
public sealed class DesaturerRenderer : PostProcessEffectRenderer<Desaturer>
{
    public override void Render(PostProcessRenderContext context)
    {
        var sheet = context.propertySheets.Get(Shader.Find("Hidden/Custom/Desaturer"));
        sheet.properties.SetFloat("_Desaturation", settings.desaturation);
        sheet.properties.SetFloat("_Cutoff", settings.cutoff);
        sheet.properties.SetFloat("_Intensity", settings.intensity);
        context.command.BlitFullscreenTriangle(context.source, context.destination, sheet, 0);
    }
}
