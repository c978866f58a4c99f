using UnityEngine;

public class TweenUtil {
    public static float Ease(EasingDelegate function, float currentTime) {
        return function (currentTime, 0f, 1f, 1f);
    }

    public static float Ease(EasingDelegate function, float currentTime, float totalTime) {
        return function(currentTime, 0f, 1f, totalTime);
    }

    public static float Ease(EasingDelegate function, float from, float to, float currentTime, float totalTime) {
        return function(currentTime, from, to - from, totalTime);
    }

    public static Vector2 Ease(EasingDelegate function, Vector2 from, Vector2 to, float currentTime, float totalTime) {
        var x = function(currentTime, from.x, to.x - from.x, totalTime);
        var y = function(currentTime, from.y, to.y - from.y, totalTime);
        return new Vector2(x, y);

    }

    public static Vector3 Ease(EasingDelegate function, Vector3 from, Vector3 to, float currentTime, float totalTime) {
        var x = function(currentTime, from.x, to.x - from.x, totalTime);
        var y = function(currentTime, from.y, to.y - from.y, totalTime);
        var z = function(currentTime, from.z, to.z - from.z, totalTime);
        return new Vector3(x, y, z);
    }
}
