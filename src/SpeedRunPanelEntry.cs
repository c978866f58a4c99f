/*
 * References to one list row's marker image and its three time labels.
 */
using UnityEngine;
using UnityEngine.UI;

public class SpeedRunPanelEntry : MonoBehaviour
{
    public Image marker = null;
    public Text currentTime = null;
    public Text deltaTime = null;
    public Text bestTime = null;
}
