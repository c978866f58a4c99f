/*
 * Pushes the startup level tint into the shared sprite material's _LevelTint when called.
 */
using UnityEngine;

using TelmeTra;

public class Sprites_LevelTintWorkaround : MonoBehaviour
{

    public void DoTheSameThingButHereInstead()
    {
        int id = Shader.PropertyToID("_LevelTint");
        this.GetComponent<SpriteRenderer>().sharedMaterial.SetColor(id, Singletons.startup.levelTint);
    }
}
