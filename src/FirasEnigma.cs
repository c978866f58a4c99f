/*
 * Runs a riddle in which the player must activate the right statue for each clue in turn. Entering
 * riddleZone starts the first step. Each step picks a pair, in order in speed-run mode and
 * otherwise at random without repetition. It fades in the pair's image and, after subtitleDelay
 * and the current voice-over, shows the pair's localized lines as a subtitle. Each
 * FirasEnigmaStatue.onActivated is compared with the current pair: a match advances or completes
 * the riddle, while any other statue fails it, resetting progress and immediately starting a new
 * first step. Static events tell other objects about steps, failure and completion, and a death
 * resets progress unless the riddle is finished.
 */
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;
using DG.Tweening;
using System.Collections.Generic;

public class FirasEnigma : MonoBehaviour
{
    [System.Serializable]
    public struct TextAndStatuePair
    {
        /// <summary>
        /// Key passed to the voice-over player; the texts of that sequence become the subtitle for
        /// this step.
        /// </summary>
        public string voSequence;
        public FirasEnigmaStatue statue;
        public Sprite kamloopScript;
    }

    public static event System.Action onEnigmaStep;
    public static event System.Action onEnigmaCompleted;
    public static event System.Action onEnigmaFailed;

    [SerializeField]
    private Image image;

    [SerializeField]
    private TextAndStatuePair[] pairs;

    [SerializeField]
    private DivinityGemAltar altar;

    [SerializeField]
    private CollisionProxy riddleZone;

    public float labelFadeTime = 1f;
    public float subtitleDelay = 1f;

    /// <summary>
    /// Index into pairs of the statue expected now; -1 means no step has started since the last
    /// reset.
    /// </summary>
    private int current;
    /// <summary>
    /// Correct activations since the last reset; reaching pairs.Length completes the riddle.
    /// </summary>
    private int numActive;

    private Tweener imageTween;

    /// <summary>
    /// Pair indices not yet used in this attempt; DoReset refills it and random picks consume it.
    /// </summary>
    private List<int> indices;

    private TimerWrapper subtitleTimer;
    private bool isShowingSubtitle;
    private SubtitlesUI subtitles;
    /// <summary>
    /// Subtitle to restore when the player re-enters the zone; null when nothing was showing or
    /// pending at exit.
    /// </summary>
    private string textWhenLeavingZone;
    private UnhandledOperation subtitleWaitOp;
    // The text that subtitleWaitOp will show, so a zone exit can keep it for re-entry.
    private string pendingSubtitle;

    /// <summary>
    /// Static so statues can read it inside their own handlers; reset in Start.
    /// </summary>
    public static bool wasDone { get; private set; }

    private void Awake()
    {
        subtitleTimer = new TimerWrapper();
    }

    private void Start()
    {
        wasDone = false;
        subtitles = (SubtitlesUI)Singletons.menu.FindShownMenu(EMenu.Subtitles);

        Singletons.noxState.onDeathTeleport += ResetOnDeath;
        FirasEnigmaStatue.onActivated += OnStatueActivated;

        if (riddleZone != null)
        {
            riddleZone.onTriggerEnter2D += OnZoneEnter;
            riddleZone.onTriggerExit2D += OnZoneExit;
        }

        this.DoReset();
    }

    private void OnDestroy()
    {
        subtitleTimer.SafeCancel();
        subtitleWaitOp.SafeCancel();

        this.HideSubtitle();

        if (imageTween != null)
        {
            imageTween.Kill();
            imageTween = null;
        }

        if (Singletons.noxState != null)
        {
            Singletons.noxState.onDeathTeleport -= ResetOnDeath;
        }

        FirasEnigmaStatue.onActivated -= OnStatueActivated;

        if (riddleZone != null)
        {
            riddleZone.onTriggerEnter2D -= OnZoneEnter;
            riddleZone.onTriggerExit2D -= OnZoneExit;
        }
    }

    private void ResetOnDeath()
    {
        // Does not start a step: current stays -1, so the next zone entry begins a new attempt.
        if (!wasDone)
        {
            this.DoReset();
        }
    }

    private void ResetToFirstStatue()
    {
        if (!wasDone)
        {
            this.DoReset();
            this.StartNextStep();
        }
    }

    private void DoReset()
    {
        if (altar != null)
        {
            altar.Deactivate();
        }

        // Rebuilds the pool as 0..pairs.Length-1, for example [0,1,2] for three pairs.
        indices = new List<int>(pairs.Length);
        for (int i = 0; i < pairs.Length; ++i)
        {
            indices.Add(i);
        }

        current = -1;
        numActive = 0;

        textWhenLeavingZone = null;

        this.FadeImageTo(0f);
        this.HideSubtitle();
    }

    private void ShowSubtitle(string text)
    {
        pendingSubtitle = text;
        // The text appears only after the voice-over player finishes its current sequence; until
        // then it is held in pendingSubtitle so that a zone exit can capture it.
        subtitleWaitOp = Singletons.voiceOverPlayer.WaitForCurrentSequence(() =>
        {
            pendingSubtitle = null;
            isShowingSubtitle = true;
			subtitles.ShowText(text);
		});
    }

    private void HideSubtitle()
    {
        subtitleTimer.SafeCancel();
        subtitleWaitOp.SafeCancel();
        pendingSubtitle = null;

        // Clears the shared subtitle text only if this component showed it.
        if (isShowingSubtitle && subtitles != null)
        {
            subtitles.subtitles.text = string.Empty;
        }

        isShowingSubtitle = false;
    }

    private void FadeImageTo(float alpha)
    {
        // Kills any running fade first so two tweens never drive the alpha at once.
        if (imageTween != null)
        {
            imageTween.Kill();
            imageTween = null;
        }

        // No tween is made when the alpha is already at the target; after a fade is killed midway
        // the alpha sits in between, so a new one-second fade starts from there.
        if (image.color.a == alpha)
        {
            return;
        }

        imageTween = image.DOFade(alpha, 1f);
    }

    private void OnStatueActivated(FirasEnigmaStatue statue)
    {
		if (!wasDone)
        {
            // A statue activated before any step has started counts as a failure, and Fail then
            // starts a step.
            if (current < 0)
            {
                this.Fail();
            }
            else
            {
                TextAndStatuePair pair = pairs[current];
                if (statue == pair.statue)
                {
                    Singletons.audio.PlaySound("FirasEnigmaA3L04_ActivateAnimal");

                    // With three pairs, the third correct activation makes numActive 3 and
                    // completes the riddle instead of starting a fourth step, so the index pool is
                    // never drawn from when empty.
                    if (++numActive >= pairs.Length)
                    {
                        this.Complete();
                    }
                    else
                    {
                        this.StartNextStep();
                    }
                }
                else
                {
                    this.Fail();
                }
            }
        }
    }

    private void OnZoneEnter(Collider2D col)
    {
        if (!col.CompareTag("Player")) 
            return;

        // Only the first entry of an attempt starts a step; later entries just restore the
        // subtitle.
        if (current < 0)
            this.StartNextStep();

        // Restores the subtitle the player walked away from, if one was showing or pending on exit.
        if (string.IsNullOrEmpty(textWhenLeavingZone)) 
            return;

        this.ShowSubtitle(textWhenLeavingZone);
    }

    private void OnZoneExit(Collider2D col)
    {
        if (!col.CompareTag("Player"))
            return;

        // Remembers visible or pending text so re-entering the zone can show it again.
        textWhenLeavingZone = isShowingSubtitle ? subtitles.subtitles.text : pendingSubtitle;

        this.HideSubtitle();
    }

    private void Complete()
    {
        if (!wasDone)
        {
            wasDone = true;
            textWhenLeavingZone = null;

            this.HideSubtitle();
            this.FadeImageTo(0f);
            
            Singletons.audio.PlaySound("FirasEnigmaA3L04_Complete");
            
            if (altar != null)
            {
                altar.Activate();
            }

            onEnigmaCompleted.SafeInvoke();
        }
    }

    private void Fail()
    {
        Singletons.audio.PlaySound("FirasEnigmaA3L04_Fail");
        // The failed event is raised before the reset, so listeners clear their state before the
        // next step's event enables them again.
        onEnigmaFailed.SafeInvoke();
        this.ResetToFirstStatue();
    }

    private void StartNextStep()
    {
        // numActive is 0 only on the first step of an attempt.
        if(numActive < 1)
        {
            Singletons.audio.PlaySound("FirasEnigmaA3L04_Platform_Initialize");
        }

        Singletons.audio.PlaySound("FirasEnigmaA3L04_Next");

        // Speed-run mode walks the pairs in order 0, 1, 2. Otherwise Random.Range(0, Count)
        // excludes Count: a pool [0,2] yields a position of 0 or 1, current becomes 0 or 2, and
        // that entry is removed.
        if (Singletons.gameMode.isSpeedRun)
        {
            if (current < 0)
            {
                current = 0;
            }
            else
            {
                ++current;
            }               
        }
        else
        {
            int randomIndex = UnityEngine.Random.Range(0, indices.Count);
            current = indices[randomIndex];
            indices.RemoveAt(randomIndex);
        }
        TextAndStatuePair pair = pairs[current];
        VoiceOverSequenceData voSequenceData = Singletons.voiceOverPlayer.GetSequence(pair.voSequence);
        
        if (voSequenceData != null && voSequenceData.texts.Count > 0)
        {
            // The narrator's localized name, taken from the first text only, starts the string.
            NarratorSetting narratorSetting = voSequenceData.texts[0].narrator;
            string display = narratorSetting.GetLocalizedText();
            for (int i = 0; i < voSequenceData.texts.Count; ++i)
            {
                string locResult = LocalizationUtils.LocalizeString(voSequenceData.texts[i].locKey);
                display += locResult;

                // A space follows each non-empty line except the last, so the lines "A", "" and
                // "B" give the narrator name followed by "A B".
                if (i < voSequenceData.texts.Count - 1 && !string.IsNullOrEmpty(locResult))
                {
                    display += " ";
                }
            }

            // When the sequence is missing or has no texts, neither the image nor the subtitle
            // changes, but onEnigmaStep is still raised.
            this.FadeImageTo(1f);
            image.sprite = pair.kamloopScript;

            // Armed on each step; HideSubtitle cancels it on zone exit, reset or completion.
            subtitleTimer.StartAutoTimer(subtitleDelay, () =>
            {
                this.ShowSubtitle(display);
            }, /*autoRelease:*/ true, GameUpdate.ETimerType.Time);
        }

        onEnigmaStep.SafeInvoke();
    }
}
