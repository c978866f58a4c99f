using UnityEngine;

[System.Serializable]
public struct CinematicConfig {
    public ELevel level;
    //Route\File.mp4
    public string videoFileName;
    //Master Audio Group Name
    public string ambience;
    //Key of VO to play
    public string voKey;
    //Delay In Seconds after Video Starts
    public float voDelay;

    private string fullVideoPath;

    public string videoPath{
        get{
            if(string.IsNullOrEmpty(fullVideoPath)){
                fullVideoPath = SupportedPlatforms.GetData().videoFolder + videoFileName;
            }
            return fullVideoPath;
        }
    }
}

public class CinematicData : ScriptableObject
{
    public CinematicConfig[] cinematics;

    static bool isInit;
    static CinematicData instance;

    static void Init(){
        if(isInit){
            return;   
        }
        instance = Resources.Load<CinematicData>("Config/Cinematic");
        isInit = instance != null;
    }

    public static CinematicConfig GetConfig(ELevel level){
        Init();
        for(int i = 0; i < instance.cinematics.Length; i++){
            if(level == instance.cinematics[i].level){
                return instance.cinematics[i];
            }
        }
        return new CinematicConfig();
    }
}
