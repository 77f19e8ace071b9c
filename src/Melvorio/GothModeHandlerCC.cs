/*
 * Swaps the material on a list of renderers to one of three serialized materials, chosen by the
 * call index.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
    public class GothModeHandlerCC : CustomCallMB
    {
        public override string[] GetIdArray()
        {
            // The ids are set in the field initialiser, so the same array is returned on every
            // call and its order matches the CallIndex cases.
            return this._idarr;
        }

        public override void CallIndex(int i, GameAgent agent, GameInstance context)
        {
            switch (i)
            {
                case 0:
                    this.UpdateMaterial(this.normalMaterial);
                    break;

                case 1:
                    this.UpdateMaterial(this.vampireMaterial);
                    break;

                case 2:
                    this.UpdateMaterial(this.ghostMaterial);
                    break;
            }
        }

        /// <summary>
        /// Assigns the same material to every renderer in _characterMeshes; an empty list changes
        /// nothing.
        /// </summary>
        private void UpdateMaterial(Material p_material)
        {
            for (int i = 0; i < this._characterMeshes.Count; i++)
            {
                this._characterMeshes[i].material = p_material;
            }
        }

        private string[] _idarr = new string[]
        {
            "set_normal_mat",
            "set_vampire_mat",
            "set_ghost_mat"
        };

        [SerializeField]

        private List<Renderer> _characterMeshes = new List<Renderer>();

        [SerializeField]

        private Material normalMaterial;

        [SerializeField]

        private Material vampireMaterial;

        [SerializeField]

        private Material ghostMaterial;
    }
}
