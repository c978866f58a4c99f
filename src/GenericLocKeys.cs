/// <summary>
/// Groups string constants for shared UI labels such as OK, Cancel and Quit, plus main-menu and
/// speed-run entries; being const, each value is compiled into the code that reads it.
/// </summary>
public class GenericLocKeys
{
    public const string OK = "Generic_Ok";
    public const string CANCEL = "Generic_Cancel";
    public const string BACK = "Generic_Back";
    public const string NEXT = "Generic_Next";
    public const string PLAY = "Generic_Play";
    public const string START = "Generic_Start";
    public const string SELECT = "Generic_Select";
    public const string LIGHT_FALL = "Generic_LightFall";
    public const string QUIT = "Generic_Quit";
    public const string SAVE_SLOT = "MainMenu_SaveSlots";
    public const string LOAD_GAME = "MainMenu_LoadGame";
    public const string NEW_GAME = "MainMenu_NewGame";
    public const string BEST_TIME = "SpeedRun_BestTIme";
}
