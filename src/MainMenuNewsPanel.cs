/*
 * Shows a carousel of news entries on the main menu. Awake shows a loading icon and asks the news
 * service for news. A one-shot callback then either builds one slide and one dot per entry or
 * shows an error panel. While the panel is unfocused, a repeating timer moves to the next slide;
 * GainFocus stops that timer, shows the arrows and registers OK, next and previous inputs, and
 * LoseFocus undoes all of it. Each slide change tweens the outgoing and incoming slides sideways
 * by one slide width, keyed by curNewsIndex, which input and timer share. Slide text is rebuilt
 * when the language changes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using DG.Tweening.Core;
using I2.Loc;
using TelmeTra;

public class MainMenuNewsPanel : MonoBehaviour
{
    public Transform            newsContainer;
    public Transform            dotsContainer;
    public Transform            loadingContainer;
    public GameObject           prevIcon;
    public GameObject           nextIcon;
    public Sprite               errorNoImageSprite;

    [Header("Prefab")]
    public GameObject           newsPrefab;
    public GameObject           dotPrefab;
    public GameObject           errorGenericPrefab;
    public GameObject           errorOutdatedPrefab;

    [Header("Difficulty")]
    public Image                spinner;
    public Color                normalColor;
    public Color                hardColor;

    /// <summary>
    /// Seconds between automatic slide changes while unfocused; AutoSlide reuses it each time it
    /// rearms the timer.
    /// </summary>
    public float                autoSlideDelay = 3f;

    /// <summary>
    /// Priority passed with every input registration in GainFocus.
    /// </summary>
    const int                   INPUT_PRIORITY = -1;

    /// <summary>
    /// Set only when a non-empty news list arrives. GainFocus and LoseFocus do nothing until then,
    /// because the timer, slides and dots exist only from that point.
    /// </summary>
    bool                        isLoaded = false;
    bool                        hasFocus = false;
    int                         HASH_HOVER = Animator.StringToHash("isHover");

    List<GameNews>              newsData;
    List<NewsSlide>             newsSlides;
    List<MenuToggle>            dots;
    /// <summary>
    /// Index of the shown entry, used alike in newsData, newsSlides and dots, which are built with
    /// the same count.
    /// </summary>
    int                         curNewsIndex;

    /// <summary>
    /// Kept so a new transition can finish the running ones before it starts.
    /// </summary>
    Tweener                     newsInTween;
    Tweener                     newsOutTween;
    Animator                    anim;

    /// <summary>
    /// Created in OnNewsLoaded and stays null when no news arrived, which is why OnDestroy checks
    /// it.
    /// </summary>
    TimerWrapper                autoSlideTimer;

    void Awake()
    {
        anim = GetComponent<Animator>();
        LoadNews();
        LocalizationManager.OnLocalizeEvent += LocalizeNews;
    }

    void OnDestroy()
    {
        // Unsubscribed here as well, for a panel destroyed before the news callback came back.
        Singletons.gameNews.onReceivedNews -= OnNewsLoaded;
        LocalizationManager.OnLocalizeEvent -= LocalizeNews;

        // Also covers the panel being destroyed while it still has focus and its handlers are
        // registered.
        InputController.UnregisterFromSingleButtonEvent("MenuOk", OnOkInput);
        InputController.UnregisterFromSingleButtonEvent("MenuNextTab", OnNextTabInput);
        InputController.UnregisterFromSingleButtonEvent("MenuPreviousTab", OnPrevTabInput);

        if (autoSlideTimer != null)
        {
            autoSlideTimer.SafeCancel();
            autoSlideTimer = null;
        }
    }

    public void SetDifficulty(EDifficulty difficulty)
    {
        Color color = (difficulty == EDifficulty.Normal) ? normalColor : hardColor;
        spinner.color = color;
    }

#region input
    void OnOkInput(SingleButtonInputEvent e)
    {
        // Only the press edge of the button counts; see CanProcessInput.
        if (!CanProcessInput(e)) return;

        GameNews data = newsData[curNewsIndex];

        // Entries without a URL ignore the OK press.
        if (string.IsNullOrEmpty(data.url)) return;
        Application.OpenURL(data.url);
    }

    void OnPrevTabInput(SingleButtonInputEvent e)
    {
        if (!CanProcessInput(e)) return;
        Singletons.audio.PlaySound("UI_OptionsTab");
        // Previous moves right: the index goes down and the slides travel toward +x.
        MoveTwoNews(true);
    }

    void OnNextTabInput(SingleButtonInputEvent e)
    {
        if (!CanProcessInput(e)) return;
        Singletons.audio.PlaySound("UI_OptionsTab");
        MoveTwoNews(false);
    }

    bool CanProcessInput(SingleButtonInputEvent e)
    {
        return e.IsButtonDown();
    }
#endregion

#region focus
    /// <summary>
    /// Returns false while news isn't loaded, so the caller learns the panel did not take focus.
    /// Otherwise it pauses auto-slide and enables manual navigation.
    /// </summary>
    public bool GainFocus()
    {
        if (!isLoaded) return false;

        autoSlideTimer.SafeCancel();
        anim.SetBool(HASH_HOVER, true);
        hasFocus = true;

        nextIcon.gameObject.SetActive(true);
        prevIcon.gameObject.SetActive(true);

        InputController.RegisterToSingleButtonEvent("MenuOk", OnOkInput, INPUT_PRIORITY, 0);
        InputController.RegisterToSingleButtonEvent("MenuNextTab", OnNextTabInput, INPUT_PRIORITY, 0);
        InputController.RegisterToSingleButtonEvent("MenuPreviousTab", OnPrevTabInput, INPUT_PRIORITY, 0);

        return true;
    }

    /// <summary>
    /// Restarts the auto-slide timer with a full delay, turns hover off, hides the arrows and drops
    /// the input handlers. Ignored before load.
    /// </summary>
    public void LoseFocus()
    {
        if (!isLoaded) return;

        autoSlideTimer.StartAutoTimer(autoSlideDelay, AutoSlide, true, GameUpdate.ETimerType.Time);
        anim.SetBool(HASH_HOVER, false);
        hasFocus = false;

        nextIcon.gameObject.SetActive(false);
        prevIcon.gameObject.SetActive(false);

        InputController.UnregisterFromSingleButtonEvent("MenuOk", OnOkInput);
        InputController.UnregisterFromSingleButtonEvent("MenuNextTab", OnNextTabInput);
        InputController.UnregisterFromSingleButtonEvent("MenuPreviousTab", OnPrevTabInput);
    }
#endregion

#region news load
    void LoadNews()
    {
        ShowLoadingIcon();

        // OnNewsLoaded removes itself on its first call, so each LoadNews gets one result.
        Singletons.gameNews.onReceivedNews += OnNewsLoaded;
        Singletons.gameNews.RequestNews();
    }

    void ShowLoadingIcon()
    {
        loadingContainer.gameObject.SetActive(true);
    }

    void HideLoadingIcon()
    {
        loadingContainer.gameObject.SetActive(false);
    }

    void OnNewsLoaded(List<GameNews> news, GameNewsManager.EGameNewsLoadState state)
    {
        // One-shot: later broadcasts from the news service no longer reach this panel.
        Singletons.gameNews.onReceivedNews -= OnNewsLoaded;
        HideLoadingIcon();

        // A null or empty list counts as a failure; state picks which error prefab is shown.
        if (news == null || news.Count == 0)
        {
            ShowNoNews(state);
            return;
        }

        newsData = news;
        isLoaded = true;

        // The timer must exist before LoseFocus, which restarts it right after. That call also
        // hides the arrows and unregisters input, which gives the unfocused starting state.
        autoSlideTimer = new TimerWrapper();
        autoSlideTimer.StartAutoTimer(autoSlideDelay, AutoSlide, true, GameUpdate.ETimerType.Time);

        LoseFocus();
        CreateNewsObj();
        CreateDots();

        // Slide 0 was shifted one width right in CreateNewsObj, and tweening it left by one width
        // returns it to its fitted spot; e.g. fitted x 100 and width 400 means it starts at 500
        // and ends at 100.
        dots[0].Select();
        newsInTween = MoveNews(0, newsSlides[0].rectTransform.position.x, false);
    }

    /// <summary>
    /// Rearms the timer for another autoSlideDelay, then steps one entry forward, wrapping after
    /// the last.
    /// </summary>
    void AutoSlide()
    {
        autoSlideTimer.SafeCancel();
        autoSlideTimer.StartAutoTimer(autoSlideDelay, AutoSlide, true, GameUpdate.ETimerType.Time);
        MoveTwoNews();
    }

    void CreateNewsObj()
    {
        newsSlides = new List<NewsSlide>(newsData.Count);
        for (int i = 0, ilen = newsData.Count; i < ilen; i++)
        {
            GameObject slot = GameObject.Instantiate<GameObject>(newsPrefab, newsContainer);
            slot.name = "News" + i;

            GameNews news = newsData[i];
            NewsSlide newsSlide = slot.GetComponent<NewsSlide>();
            // A null sprite from the news service falls back to errorNoImageSprite.
            newsSlide.image.sprite = Singletons.gameNews.CreateSprite(news.texIndex);
            
            if (newsSlide.image.sprite == null)
            {
                newsSlide.image.sprite = errorNoImageSprite;
            }

            newsSlide.text.text = Singletons.gameNews.GetLocalizedNewsText(news.textId);
            // Fitted to the container, then shifted one width right, so every slide waits to the
            // side until a tween brings it in.
            newsSlide.rectTransform.FitToParent();
            newsSlide.rectTransform.position += Vector3.right * newsSlide.width;

            newsSlides.Add(newsSlide);
        }
    }

    void CreateDots()
    {
        dots = new List<MenuToggle>(newsData.Count);
        GameObject tempDot = GameObject.Instantiate<GameObject>(dotPrefab, dotsContainer);
        // A throwaway dot exists only to read the prefab's rect width; the spacing is 1.25 times
        // that width.
        float space = tempDot.GetComponent<RectTransform>().rect.width * 1.25f;
        Destroy(tempDot);

        // Starts half of count times spacing to the left to roughly center the row; e.g. 4 entries
        // with a dot width of 16 give a spacing of 20 and dots at x -40, -20, 0 and 20.
        Vector3 initPosition = Vector3.left * (newsData.Count * space * 0.5f);
        for (int i = 0, ilen = newsData.Count; i < ilen; i++)
        {
            GameObject slot = GameObject.Instantiate<GameObject>(dotPrefab, initPosition, Quaternion.identity, dotsContainer);
            dots.Add(slot.GetComponent<MenuToggle>());
            slot.name = "Dot" + i;

            RectTransform rectT = slot.GetComponent<RectTransform>();
            // Local position is set explicitly, because the position given to Instantiate is in
            // world space.
            rectT.localPosition = initPosition;
            rectT.AnchorsToCorners();
            
            initPosition += Vector3.right * space;
        }
    }
#endregion

#region transitions
    /// <summary>
    /// moveRight true steps back one entry and false steps forward, with the index wrapping; e.g.
    /// with 3 entries, forward from 2 goes to 0 and back from 0 goes to 2.
    /// </summary>
    void MoveTwoNews(bool moveRight = false)
    {
        int prevIndex = curNewsIndex;
        curNewsIndex += (moveRight ? -1 : 1);

        if (curNewsIndex < 0)
        {
            curNewsIndex = newsData.Count - 1;
        }

        if (curNewsIndex >= newsData.Count)
        {
            curNewsIndex = 0;
        }

        MoveTwoNews(prevIndex, curNewsIndex, moveRight);
    }

    void MoveTwoNews(int prevIndex, int curIndex, bool moveRight)
    {
        dots[prevIndex].Deselect();
        dots[curIndex].Select();

        NewsSlide prevSlide = newsSlides[prevIndex];
        NewsSlide currSlide = newsSlides[curIndex];
        // Moves the incoming slide to sibling index newsSlides.Count - 1, so it draws after the
        // lower-index siblings.
        currSlide.rectTransform.SetSiblingIndex(newsSlides.Count - 1);

        // Kill(true) completes the running tweens first, so both slides sit at their end positions
        // before the outgoing x is read below.
        if (newsOutTween != null) newsOutTween.Kill(true);
        if (newsInTween != null) newsInTween.Kill(true);

        // The outgoing slide starts where it is, and the incoming one starts one width beyond it
        // on the side it enters. Going forward with x 100 and width 400: out goes 100 to -300, and
        // in goes 500 to 100.
        float dist = prevSlide.rectTransform.position.x;
        newsOutTween = MoveNews(prevIndex, dist, moveRight);
        newsInTween = MoveNews(curNewsIndex, dist + (moveRight ? -currSlide.width : currSlide.width), moveRight);
    }

    /// <summary>
    /// Snaps the slide to x = from, then tweens x over 0.2 seconds by one slide width: right when
    /// moveRight, left otherwise. y and z are kept.
    /// </summary>
    Tweener MoveNews(int newsIndex, float from, bool moveRight)
    {
        NewsSlide slide = newsSlides[newsIndex];

        Vector3 pos = slide.rectTransform.position;
        pos.x = from;
        slide.rectTransform.position = pos;

        float dest = from + (moveRight ? slide.width : -slide.width);
        DOGetter<float> getter = () => { return slide.rectTransform.position.x; };
        DOSetter<float> setter = (newPos) => 
        {
            slide.rectTransform.position = new Vector3(newPos, slide.rectTransform.position.y, slide.rectTransform.position.z);
        };
    
        return DOTween.To(getter, setter, dest, 0.2f);
    }
#endregion

    /// <summary>
    /// Re-reads every slide's text for the new language and returns early before news loads.
    /// newsSlides is built from newsData, so index i matches in both.
    /// </summary>
    void LocalizeNews()
    {
        if (newsData == null || newsData.Count == 0) return;

        if (curNewsIndex < 0 || curNewsIndex >= newsData.Count)
        {
            curNewsIndex = 0;
        }

        for (int i = 0, ilen = newsSlides.Count; i < ilen; ++i)
        {
            newsSlides[i].text.text = Singletons.gameNews.GetLocalizedNewsText(newsData[i].textId);
        }
    }

    /// <summary>
    /// Clears any slides and dots. It then fills the container with the outdated-client prefab for
    /// that state or the generic error prefab for any other, and hides the arrows.
    /// </summary>
    void ShowNoNews(GameNewsManager.EGameNewsLoadState state)
    {
        RemoveAllNews();

        GameObject errorObj = null;
        switch (state)
        {
            case GameNewsManager.EGameNewsLoadState.ErrorClientOutdated:
                errorObj = errorOutdatedPrefab;
                break;
            case GameNewsManager.EGameNewsLoadState.ErrorGeneric:
            default:
                errorObj = errorGenericPrefab;
                break;
        }

        GameObject obj = GameObject.Instantiate<GameObject>(errorObj, newsContainer);
        RectTransform rectT = obj.GetComponent<RectTransform>();
        rectT.FitToParent();
        
        nextIcon.gameObject.SetActive(false);
        prevIcon.gameObject.SetActive(false);
    }

    /// <summary>
    /// Destroys the slide and dot objects when their lists exist; the lists keep their entries.
    /// </summary>
    void RemoveAllNews()
    {
        if (newsSlides != null)
        {
            for (int i = 0, ilen = newsSlides.Count; i < ilen; ++i)
            {
                Destroy(newsSlides[i].gameObject);
            }
        }

        if (dots != null)
        {
            for (int i = 0, ilen = dots.Count; i < ilen; ++i)
            {
                Destroy(dots[i].gameObject);
            }
        }
    }

#region Show/Hide
    /// <summary>
    /// Show and Hide only toggle the GameObject; timers and input registrations are left as they
    /// are.
    /// </summary>
    public void Show()
    {
        gameObject.SetActive(true);
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }
#endregion
}
