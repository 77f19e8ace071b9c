using System.Collections.Generic;

using UnityEngine;

namespace HighlightPlus
{
    //=======
    // ENUMS
    //=======

    public enum SeeThroughMode
    {
        /// <summary>
        /// Material is visible (using Queue property) when inside highlight/fading or always if core highlight is always effect is enabled.
        /// </summary>
        WhenHighlighted,

        /// <summary>
        /// Shows material when occluded by another object. 
        /// </summary>
        AlwaysWhenOccluded,

        /// <summary>
        /// No see through effect.
        /// </summary>
        Never
    }

    /// <summary>
    /// Chooses which renderers a highlight applies to. Members have no explicit values, so they
    /// count from 0 in order and inserting one shifts the numbers of those after it.
    /// </summary>
    public enum TargetOptions
    {
        /// <summary>
        /// This object and all children.
        /// </summary>
        Children,

        /// <summary>
        /// Only this game object.
        /// </summary>
        OnlyThisObject,

        /// <summary>
        /// From root (topmost parent) to children.
        /// </summary>
        RootToChildren,

        /// <summary>
        /// Any object with the same layer in scene.
        /// </summary>
        LayerInScene,

        /// <summary>
        /// Any object with the same layer below this game object.
        /// </summary>
        LayerInChildren,

        /// <summary>
        /// Objects added and remove via scripting.
        /// </summary>
        Scripting
    }

    /// <summary>
    /// Chooses how objects become highlighted: by collider events, by a camera raycast, or by
    /// entering a trigger volume.
    /// </summary>
    public enum TriggerMode
    {
        /// <summary>
        /// Collider events are only handled on this game object.
        /// </summary>
        ColliderEventsOnlyOnThisObject,

        /// <summary>
        /// Adds an script to the camera to cast a ray on mouseover to detect highlighted objects
        /// </summary>
        RaycastOnThisObjectAndChildren,

        /// <summary>
        /// Handles objects highlighted by entering and exiting this trigger collider.
        /// </summary>
        Volume
    }
   
    /// <summary>
    /// The values are explicit, so reordering members does not change the integer each one maps to.
    /// </summary>
    public enum Visibility
    {
        Normal = 0,
        AlwaysOnTop = 1,
        OnlyWhenOccluded = 2
    }
}
