/*
 * Keeps only the most recently hovered child MenuButton hovered, using the child buttons collected
 * once at Start.
 */
using UnityEngine;

public class MenuButtonGroup : MonoBehaviour {
	private MenuButton[] buttons;

	private void Start() {
		buttons = transform.GetComponentsInChildren<MenuButton>();
		for (int i = 0; i < buttons.Length; ++i) {
			buttons[i].onHover += OnButtonHover;
		}
	}

	private void OnButtonHover(MenuButton button) {
		for (int i = 0; i < buttons.Length; ++i) {
			if (buttons[i] != button) {
				buttons[i].Unhover();
			}
		}
	}
}
