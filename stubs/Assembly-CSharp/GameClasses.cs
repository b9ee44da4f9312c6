// Stand-in for A Dance of Fire and Ice's own classes (Assembly-CSharp.dll): only the
// members the mod calls. Fields hold values; the controller, planets, floors and levels
// behave as GameWorld (beside this file) drives them. Nothing is drawn or heard.
using System.Collections.Generic;
using UnityEngine;

public enum States
{
    None,
    PrepareLevel,
    PreStart,
    Start,
    PlayerControl,
    Won,
    Fail,
    Fail2
}

public enum Portal
{
    None,
    Continue
}

public enum FloorIcon
{
    None
}

public class ADOBase : MonoBehaviour
{
    public static scrLevelMaker lm;
    public static PlayerManager playerManager;
    public static string currentLevel = "";
}

public class scrLevelMaker
{
    public List<scrFloor> listFloors = new List<scrFloor>();
    public bool isgameworld;
}

public class PlayerManager
{
    public void SetAllPlayerResponsive(bool responsive)
    {
        if (scrController.instance != null && scrController.instance.playerOne != null)
        {
            scrController.instance.playerOne.responsive = responsive;
        }
    }
}

public static class GCS
{
    public static string customLevelId;
    public static string internalLevelName;
}

public class LevelSelectBase : ADOBase
{
    public static LevelSelectBase instance;
}

public class scnLevelSelect : LevelSelectBase
{
    public static new scnLevelSelect instance;
}

public class scnGame : ADOBase
{
    public static scnGame instance;
    public string levelPath = "";
}

public class PauseMenu : ADOBase
{
    internal bool paused;

    private void Unpause()
    {
        paused = false;
    }
}

public class PlanetarySystem
{
    public bool isCW = true;
}

public class PlanetSprite
{
    public SpriteRenderer meshRenderer;
}

public class PlanetRenderer : MonoBehaviour
{
    public PlanetSprite sprite;
    internal ParticleSystem tail;

    public Color GetPlanetColor()
    {
        return sprite.meshRenderer.color;
    }

    public void SetPlanetColor(Color color)
    {
        sprite.meshRenderer.color = color;
    }

    public Color GetTailColor()
    {
        return tail.main.startColor.colorMax;
    }

    public void SetTailColor(Color color)
    {
        ParticleSystem.MainModule main = tail.main;
        main.startColor = new ParticleSystem.MinMaxGradient(color, color);
    }
}

public class FloorRenderer : Component
{
    public Color color { get; set; }
    public Color cachedColor { get; set; }
    public Color deselectedColor { get; set; }
    public int sortingOrder { get; set; }
}

public class scrFloor : ADOBase
{
    public FloorIcon floorIcon { get; set; }
    public FloorRenderer floorRenderer;
    public Portal levelnumber { get; set; }
    public SpriteRenderer bottomGlow;
    public SpriteRenderer iconsprite;
    public SpriteRenderer legacyFloorSpriteRenderer;
    public SpriteRenderer topGlow;
    public bool isLandable { get; set; } = true;
    public bool isportal { get; set; }
    public bool usedCustomFloorIcon { get; set; }
    public string arguments { get; set; }

    // Shows the portal icon only while the floor is a portal.
    public void CheckPortalSprite()
    {
        if (iconsprite != null)
        {
            iconsprite.enabled = isportal;
        }
    }
}

public class scrColorPlanet : MonoBehaviour
{
}

public class scrPlanet : ADOBase
{
    public PlanetRenderer planetRenderer;
    public Vector3 storedPosition;
    private Vector3 actualPos;
    public scrFloor currfloor { get; set; }

    public void MovePlanet(Vector2 position, bool snap, scrFloor floor)
    {
        actualPos = new Vector3(position.x, position.y, 0f);
        storedPosition = actualPos;
        transform.position = actualPos;
        currfloor = floor;
    }
}

public class scrPlayer
{
    public bool auto;
    public bool responsive { get; set; } = true;

    public void Die(bool a, bool b, string reason, bool c)
    {
        if (scrController.instance != null)
        {
            scrController.instance.currentState = States.Fail;
        }
    }
}

public class scrCamera : ADOBase
{
    public Vector2 pos { get; set; }
    public Vector2 topos { get; set; }
    public Vector2 frompos { get; set; }
    public bool isMoveTweening { get; set; }
}

public class scrConductor : ADOBase
{
    public static scrConductor instance;
    public AudioSource song;
    public AudioSource song2;
    public AudioSource song3;
}

public class scrUIController : ADOBase
{
    public static scrUIController instance;

    public void ToggleAutoplay()
    {
        scrPlayer player = scrController.instance != null ? scrController.instance.playerOne : null;
        if (player != null)
        {
            player.auto = !player.auto;
        }
    }
}

public class scrController : ADOBase
{
    public static scrController instance;
    public static States[] deathStates = { States.Fail, States.Fail2 };

    public PlanetarySystem planetarySystem = new PlanetarySystem();
    public States currentState;
    public bool levelWasSkipped { get; set; }
    public scrCamera camy;
    public scrPlanet planetRed;
    public scrPlanet planetBlue;
    public scrPlanet chosenPlanet;
    public scrPlayer playerOne = new scrPlayer();
    public string levelName = "";

    public scrFloor currFloor { get { return chosenPlanet != null ? chosenPlanet.currfloor : null; } }

    public void ChangeToStartState()
    {
        currentState = States.Start;
    }

    public void EnterLevel(string level, bool speedTrial)
    {
        GameWorld.BuildLevel(level);
    }
}

public class AudioManager : ADOBase
{
    public static AudioManager Instance;
    public Dictionary<string, AudioClip> audioLib = new Dictionary<string, AudioClip>();

    // Loads a level's song from the game's files: the worlds in WorldData have one.
    public AudioClip FindOrLoadAudioClip(string name, string path, bool isSong)
    {
        AudioClip clip;
        if (audioLib.TryGetValue(name, out clip))
        {
            return clip;
        }
        string world = name.EndsWith("-X") ? name.Substring(0, name.Length - 2) : name;
        if (!WorldData.dict.ContainsKey(world))
        {
            return null;
        }
        clip = GameWorld.MakeSong(name, 60f + 10f * WorldData.dict[world].difficulty);
        audioLib[name] = clip;
        return clip;
    }
}

public class WorldData
{
    public int difficulty;
    public static string[] allWorlds = { "1", "2", "3", "4", "5", "6", "XF" };
    public static Dictionary<string, WorldData> dict = new Dictionary<string, WorldData>
    {
        { "1", new WorldData { difficulty = 1 } },
        { "2", new WorldData { difficulty = 2 } },
        { "3", new WorldData { difficulty = 3 } },
        { "4", new WorldData { difficulty = 2 } },
        { "5", new WorldData { difficulty = 3 } },
        { "6", new WorldData { difficulty = 4 } },
        { "XF", new WorldData { difficulty = 4 } }
    };
}
