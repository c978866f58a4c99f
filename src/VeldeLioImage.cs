/*
 * Sets an Image's sprite to the current language's version from imageData, at Start and on each
 * localization event, using the Image on this object when none is assigned.
 */
using UnityEngine;
using UnityEngine.UI;

public class VeldeLioImage : MonoBehaviour
{
	public VeldeLioImageData imageData;
	public Image image;

    void Start()
    {
		if(image == null)
		{
            image = GetComponent<Image>();
        }
		Localize();
        I2.Loc.LocalizationManager.OnLocalizeEvent += Localize;
    }
    void OnDestroy()
    {
        I2.Loc.LocalizationManager.OnLocalizeEvent -= Localize;
    }
    void Localize()
	{
		image.sprite = imageData.GetCurrentLangImage();
	}
}
