using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.Networking;
using I2.Loc;

/// <summary>
/// Downloads news index, lang table and atlas in that order, then raises onReceivedNews once with
/// either the list or an error state.
/// </summary>
public class GameNewsManager : MonoBehaviour
{
    // Loc.csv
    private const string COLLUMN_IMAGE = "img";
    /// <summary>
    /// Column names looked up in the news index header row; a missing column yields "" for every
    /// cell.
    /// </summary>
    private const string COLLUMN_TEXT = "txt";
    private const string COLLUMN_BTN = "btn";
    private const string COLLUMN_URL = "url";

    private const string FALLBACK_LANG = "en";

    public enum EGameNewsLoadState
    {
        Success,                // when load news was successfull
        ErrorClientOutdated,    // when client version is not supported anymore (news or lang csv version is greater than allowed)
        ErrorGeneric            // when we don't know what's going on 
    }

    private const string URL_ROOT = "https://gamenews.example/latest/";
    /// <summary>
    /// Address of the news server, under which the three files are read. The fixed address by default.
    /// </summary>
    public string newsServerUrl = URL_ROOT;
    private string URL_NEWS { get { return newsServerUrl + "index"; } }
    private string URL_LANG { get { return newsServerUrl + "lang"; } }
    private string URL_ATLAS { get { return newsServerUrl + "atlas.png"; } }
    
    private List<GameNews> news;
    private bool requestedNews;
    private bool receivedNews;

    /// <summary>
    /// Size in pixels of one news image in the atlas; the atlas stacks them vertically.
    /// </summary>
    private const int SPRITE_WIDTH = 636;
    private const int SPRITE_HEIGHT = 172;
    
    // Localization csv data
    private string[] langCollumns;
    private string[][] locs;

    // Atlas
    private Texture2D atlas;

    public event Action<List<GameNews>, EGameNewsLoadState> onReceivedNews;

    public void RequestNews()
    {
        // A second call while the first download is still running does nothing, so callers must
        // subscribe before or wait for the pending result.
        if(requestedNews == true)
        {
            // if already received, call back delayed so late subscribers also get the data
            if(receivedNews == true)
                StartCoroutine(DoneAfterDelay());

            return;
        }

        // Set before the coroutine starts so repeated calls in the same frame start only one
        // download.
        requestedNews = true;

        news = new List<GameNews>();
        StartCoroutine(NewsCoroutine());
    }

    // If we are already done to coutine, still call the callback (just forward the data)
    IEnumerator DoneAfterDelay()
    {
        yield return new WaitForSeconds(0.1f);

        // Raising the event with no subscriber throws, since onReceivedNews is invoked without a
        // null check.
        onReceivedNews(news, EGameNewsLoadState.Success);
    }

    IEnumerator NewsCoroutine()
    {
        yield return new WaitForSeconds(0.1f);

        // MAIN INFO

        // Download news csv data
        WWW newsWWW = new WWW(URL_NEWS);
        yield return newsWWW;
        
        // Validate main file
        LightFallCSVFile newsFile = new LightFallCSVFile(newsWWW.text);
        // A failure here skips the lang and atlas downloads entirely.
        if (!ValidateNews(newsFile, newsWWW))
        {
            CallCallbackError(newsFile, newsWWW);
            yield break;
        }
        // MAIN INFO

        // LANGUAGE
        // Download lang csv data
        WWW langWWW = new WWW(URL_LANG);
        yield return langWWW;

        // Validate lang file
        LightFallCSVFile langFile = new LightFallCSVFile(langWWW.text);
        if (!ValidateLang(langFile, langWWW))
        {
            CallCallbackError(langFile, langWWW);
            yield break;
        }
        // LANGUAGE
        
        // ATLAS
        // Download atlas
        WWW atlasWWW = new WWW(URL_ATLAS);
        yield return atlasWWW;

        // A missing atlas is not an error; news still load and CreateSprite returns null for every
        // index.
        atlas = ValidateWWW(atlasWWW, "texture") ? atlasWWW.texture : null;

        // ATLAS

        // NEWS
        // we must create news items only when all request are done (csv + atlas)
        foreach (System.Collections.Generic.KeyValuePair<string, string[]> entry in newsFile.rowsById)
        {
            // Image

            int index = -1;
            // An empty or non-numeric img cell gives -1, which CreateSprite treats as no picture.
            if (!Int32.TryParse(newsFile.GetCellData(entry.Key, COLLUMN_IMAGE), out index))
                index = -1;           
            
            // Add data
            news.Add(new GameNews
            (
                entry.Key,                                  // id of the news
                index,                                      // index for image in atlas
                newsFile.GetCellData(entry.Key, COLLUMN_TEXT),   // language id for text
                newsFile.GetCellData(entry.Key, COLLUMN_URL)    // URL for web page
            ));
        }

        // save csv data as instance, we'll compare when getting texts later
        langCollumns = langFile.collumns;
        // Stored only after every download finished, so GetLocalizedNewsText returns "" until
        // success.
        locs = langFile.rows;

        receivedNews = true;
        // News are in dictionary enumeration order, which is not guaranteed to match the file's
        // row order.
        onReceivedNews(news, EGameNewsLoadState.Success);
    }
    
    /// <summary>
    /// Both errors pass a null list, so subscribers must check the state before using it.
    /// </summary>
    private void CallCallbackError(LightFallCSVFile file, WWW www)
    {
        if (file != null && file.isClientOutdated)
        {
            onReceivedNews(null, EGameNewsLoadState.ErrorClientOutdated);
        }
        else
        {
            onReceivedNews(null, EGameNewsLoadState.ErrorGeneric);
        }

        // Reset request flag so user can retry request if he wants to
        requestedNews = false;
    }

    private bool ValidateNews(LightFallCSVFile file, WWW www)
    {
        if (!file.isValid)
            return false;

        if (!ValidateWWW(www, "news"))
            return false;

        return true;
    }

    private bool ValidateLang(LightFallCSVFile file, WWW www)
    {
        if (!file.isValid)
            return false;

        return ValidateWWW(www, "lang");
    }
    
    private bool ValidateWWW(WWW www, string logName)
    {
        // web error
        if (!string.IsNullOrEmpty(www.error))
            return false;

        return true;
    }

    // Find correct centence for current language
    public string GetLocalizedNewsText(string textId)
    {
        // csv is broken
        if (locs == null)
            return "";

        // find the row with the requested text
        for (int i = 0; i < locs.Length; i++)
        {
            string[] loc = locs[i];
            // Column 0 holds the text id; the first row with a matching id wins.
            if (loc[0] != textId)
                continue;

            // get the cell index for the current language inside the row
            int langIndex = GetCurLangIndex();
            if (langIndex == -1)
                return "";

            // Rows were kept only when their cell count equals the header count, so langIndex is
            // always in range.
            return loc[langIndex];
        }

        return "";
    }

    // Find language collum index
    private int GetCurLangIndex()
    {
        // Falls back to the "en" column when the current language has none; -1 if neither exists.
        int langIndex = Array.IndexOf(langCollumns, LocalizationManager.CurrentLanguageCode);

        if (langIndex == -1)
            langIndex = Array.IndexOf(langCollumns, FALLBACK_LANG);

        return langIndex;
    }

    // Find image for news
    public Sprite CreateSprite(int texIndex)
    {
        if (texIndex < 0)
        {
            return null;
        }

        // The atlas is vertical with index starting in 0
        int pixelY = texIndex * SPRITE_HEIGHT;
        // Example: index 2 starts at y = 344; it is rejected once that reaches the atlas height.
        // Rect y counts from the texture bottom, so index 0 is the lowest strip.
        if(atlas == null || pixelY >= atlas.height)
        {
            return null;
        }

        // Creates a new Sprite on every call; callers own it.
        return Sprite.Create(atlas, new Rect(0, pixelY, SPRITE_WIDTH, SPRITE_HEIGHT), Vector2.one * 0.5f);
    }
}
