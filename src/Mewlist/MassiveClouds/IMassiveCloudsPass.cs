/*
 * Pass contract generic over a context type T: Update receives the context, and BuildCommandBuffer
 * records into a Unity CommandBuffer for one camera using FlippingRenderTextures. Clear takes no
 * arguments.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Mewlist.MassiveClouds
{
    public interface IMassiveCloudsPass<T>
    {
        void Update(T context);
        void BuildCommandBuffer(T context, Camera targetCamera, CommandBuffer commandBuffer,
            FlippingRenderTextures renderTextures);
        void Clear();
    }
}
