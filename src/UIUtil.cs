using UnityEngine;


public class UIUtil {
    public static Canvas FindCanvas(Component behaviour){
        Canvas c = behaviour.GetComponent<Canvas>();
        if(c == null){
            if(behaviour.transform.parent == null){
                return null;
            }
            c = FindCanvas(behaviour.transform.parent);
        }
        return c;
    }
}
