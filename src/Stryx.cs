/*
 * Drives a character's animator by StryxAction, mapping each action either to a trigger, to a
 * direct state play, or to hiding every renderer. In speed-run mode it hides itself at Start and
 * ignores every action. StryxAnimation is a serializable record of a target, an action, timing, a
 * voice-over name and an auto-disable flag; its Default uses Idle with auto-disable on.
 */
using System;
using UnityEngine;

[Serializable]
public struct StryxAnimation
{
	public Stryx obj;
	public float delay;
	public float duration;
	public StryxAction action;
	public string voiceOver;
	public bool autoDisable;

	public static StryxAnimation Default
	{
		get
		{
			return new StryxAnimation
			{
				obj = null,
				delay = 0,
				duration = 0,
				action = StryxAction.Idle,
				voiceOver = string.Empty,
				autoDisable = true
			};
		}
	}
}

public class Stryx : MonoBehaviour
{
	public StryxAction defaultAction = StryxAction.Idle;

	private Animator anim;

	private void Start()
	{
		if (Singletons.gameMode.isSpeedRun)
		{
			SetInvisible();
			return;
		}

		// The Animator sits on the child named MainController, not on this object.
		anim = transform.Find("MainController").GetComponent<Animator>();

		if (defaultAction != StryxAction.Idle)
		{
			ChangeAction(defaultAction);
		}
	}

	public void ChangeAction(StryxAction action)
	{
		if (Singletons.gameMode.isSpeedRun) return;

		// Every action first makes all renderers visible; for Invisible, this is then undone in
		// the same call.
		RendererUtil.SetAllRenderersVisibility(transform, true);

		switch (action)
		{
			case StryxAction.FlyHurt:
				anim.SetTrigger("flyHurt");
				break;
			case StryxAction.Talk:
				anim.Play("Talk");
				break;
			case StryxAction.StopTalk:
				anim.SetTrigger("stopTalking");
				break;
			case StryxAction.LandFast:
				anim.SetTrigger("landFast");
				break;
			case StryxAction.LandSlow:
				anim.Play("LandSlow");
				break;
			case StryxAction.Invisible:
				SetInvisible();
				break;
			case StryxAction.Idle:
				anim.SetTrigger("idle");
				break;
		}
	}

	private void SetInvisible()
	{
		RendererUtil.SetAllRenderersVisibility(transform, false);
	}
}
