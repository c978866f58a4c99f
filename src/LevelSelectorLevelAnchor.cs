/*
 * Marks a spawn position in the act selector and the level shown there.
 */
using UnityEngine;

public class LevelSelectorLevelAnchor : MonoBehaviour
{
    public ELevel levelToLoad;
}
