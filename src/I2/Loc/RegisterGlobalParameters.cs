/*
 * While enabled, the component is listed in LocalizationManager.ParamManagers as a parameter
 * source; subclasses override GetParameterValue, whose base returns null.
 */
using UnityEngine;

namespace I2.Loc
{
    public class RegisterGlobalParameters : MonoBehaviour, ILocalizationParamsManager
    {
        //--[ MonoBehaviour Functions ]-----------
        public virtual void OnEnable()
        {
            // The Contains check prevents duplicate registration, and only a new registration
            // triggers relocalizing everything.
            if (!LocalizationManager.ParamManagers.Contains(this))
            {
                LocalizationManager.ParamManagers.Add(this);
                LocalizationManager.LocalizeAll(true);
            }
        }

        public virtual void OnDisable()
        {
            LocalizationManager.ParamManagers.Remove(this);
        }

        public virtual string GetParameterValue(string ParamName)
        {
            return null;
        }
    }
}
