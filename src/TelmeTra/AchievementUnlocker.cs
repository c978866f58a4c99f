/*
 * An activable that, when activated, unlocks its achievement for the main user if an instance for
 * it has been registered.
 */
using UnityEngine;
using UnityEngine.Events;

namespace TelmeTra {
    public class AchievementUnlocker : AbstractActivable {
        public EAchievement achievement;

        public override void Activate() {
            BaseAchievement ach = BaseAchievement.Get(achievement);
            if (ach != null)
                ach.Unlock(CrossPlatformUser.MainUser);
        }
    }
}
