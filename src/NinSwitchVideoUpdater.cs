using UnityEngine;

public class NinSwitchVideoUpdater : MonoBehaviour {
}
