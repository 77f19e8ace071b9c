using UnityEngine;

public class LoadCharacterMovesList : MonoBehaviour
{
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
