/*
 * Holds one news entry's id, texture index, text id and url, assigned by the constructor and read
 * through properties.
 */
using UnityEngine;

public class GameNews
{
    public GameNews(string id, int texIndex, string textId, string url)
    {
        this.id = id;
        this.texIndex = texIndex;
        this.textId = textId;
        this.url = url;
    }

    public string id { get; private set; }
    public int texIndex { get; private set; }
    public string textId { get; private set; }
    public string url { get; private set; }
}
