/*
 * Declares an empty MonoBehaviour component with no members.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;

namespace Melvorio
{
    public class PhotoModeCamera : MonoBehaviour { 
    }
}
