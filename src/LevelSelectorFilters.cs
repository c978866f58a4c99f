/*
 * Drives the pop-up panel that holds the difficulty and completion filters, and restyles it to
 * match the chosen difficulty. Show records the current values, turns on the grey backdrop, the
 * animator flag and filter input, and listens for difficulty changes; Hide undoes each of these.
 * OnCancelInput restores the values recorded by Show before hiding. SetValues sets both filters
 * from outside and restyles the panel.
 */
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;

public class LevelSelectorFilters : MonoBehaviour
{
    public Image           greyBackground;
    
    [Header("Filters")]
    public LevelSelectorFilterDifficulty     difficultyFilter;
    public LevelSelectorFilterPercent        completionFilter;
    
    [Header("Difficulty assets")]
    public Image background;
    public Sprite normalBackground;
    public Sprite hardBackground;
    public Color  normalColor;
    public Color  hardColor;
    public Text  titleText;

    private Animator anim;
    
    private EDifficulty initialDifficulty;
    private bool initialAnyPercent;
    
    /// <summary>
    /// The animator parameter hash is computed once per instance instead of on every show or hide.
    /// </summary>
    private int HASH_IS_SHOWN = Animator.StringToHash("isShown");

    private void Start()
    {
        RefreshDifficultyAssets();
        anim = GetComponent<Animator>();
        greyBackground.gameObject.SetActive(false);
        // The panel starts hidden, so neither filter takes input until Show is called.
        completionFilter.UnregisterFromInput();
        difficultyFilter.UnregisterFromInput();
    }

    void OnDestroy()
    {
        completionFilter.UnregisterFromInput();
        difficultyFilter.UnregisterFromInput();
        difficultyFilter.onSelectionRefreshed -= OnDifficultyChanged;
    }

    // -------------------------- Interface

    public void Show()
    {
        initialAnyPercent = completionFilter.isAnyPercent;
        initialDifficulty = difficultyFilter.difficulty;
        
        greyBackground.gameObject.SetActive(true);
        anim.SetBool(HASH_IS_SHOWN, true);
        completionFilter.RegisterToInput();
        difficultyFilter.RegisterToInput();
        completionFilter.Hover(true);
        difficultyFilter.Unhover();
        // Show and Hide must alternate: each Show adds the handler again, and each Hide removes
        // only one copy.
        difficultyFilter.onSelectionRefreshed += OnDifficultyChanged;
    }

    private void OnDifficultyChanged(MenuListSelector obj)
    {
        RefreshDifficultyAssets();
    }

    public void Hide()
    {
        greyBackground.gameObject.SetActive(false);
        anim.SetBool(HASH_IS_SHOWN, false);
        completionFilter.UnregisterFromInput();
        difficultyFilter.UnregisterFromInput();
        difficultyFilter.onSelectionRefreshed -= OnDifficultyChanged;
    }

    public void OnCancelInput()
    {
        // Restores the values captured by the last Show, which discards edits made while the panel
        // was open.
        completionFilter.SetValue(initialAnyPercent);
        difficultyFilter.SetValue(initialDifficulty);
        Hide();
        RefreshDifficultyAssets();
    }

    public void SetValues(EDifficulty difficulty, bool isAnyPercent)
    {
        difficultyFilter.SetValue(difficulty);
        completionFilter.SetValue(isAnyPercent);
        RefreshDifficultyAssets();
    }

    private void RefreshDifficultyAssets()
    {
        // Every difficulty other than Hard gets the normal sprite and colour.
        Sprite sprite = difficulty == EDifficulty.Hard ?  hardBackground : normalBackground;
        background.sprite = sprite;
        titleText.color = difficulty == EDifficulty.Hard ?  hardColor : normalColor;
        completionFilter.SetDifficultyAssets(difficulty);
        difficultyFilter.SetDifficultyAssets(difficulty);
    }

    public EDifficulty difficulty => difficultyFilter.difficulty;

    public bool isAnyPercent => completionFilter.isAnyPercent;
}
