using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The gallery's pictures: for each unlock-shop item name, the resource paths of its picture and
/// thumbnail.
/// </summary>
[CreateAssetMenu(fileName = "GalleryMetaData", menuName = "ScriptableObjects/GalleryMetaData", order = 1000)]
public class GalleryMetaData : ScriptableObject
{
    public List<GalleryMetaData.GalleryPictureData> GalleryPictureDataList;

    /// <summary>
    /// The picture whose ID is the item name, or null when the item has none.
    /// </summary>
    public GalleryMetaData.GalleryPictureData GetGalleryPictureData(string itemName)
    {
        foreach (GalleryMetaData.GalleryPictureData galleryPictureData in this.GalleryPictureDataList)
        {
            if (galleryPictureData.ID == itemName)
            {
                return galleryPictureData;
            }
        }
        return null;
    }

    [Serializable]
    public class GalleryPictureData
    {
        public string ID;

        public bool Unlocked;

        public string PicturePath;

        public string ThumbnailPath;
    }
}
