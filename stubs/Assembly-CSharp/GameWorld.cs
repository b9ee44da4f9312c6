// Stand-in for A Dance of Fire and Ice's scenes (Assembly-CSharp.dll): builds the hub
// scene scnLevelSelect and a level scene scnGame from plain objects, moves the planets
// from floor to floor, and runs the level's states (start, autoplay, death, win).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

internal static class GameWorld
{
    private const float Beat = 0.4f;
    private static Sprite circleSprite;
    private static Material spriteMaterial;
    private static Material tailMaterial;
    private static float nextBeatAt;
    private static int levelFloor;

    internal static void BuildHub()
    {
        SceneManager.LoadScene("scnLevelSelect");
        GameObject hub = new GameObject("LevelSelect");
        scnLevelSelect.instance = hub.AddComponent<scnLevelSelect>();
        LevelSelectBase.instance = scnLevelSelect.instance;
        scnGame.instance = null;
        List<scrFloor> floors = new List<scrFloor>();
        for (int x = -4; x <= 4; x++)
        {
            for (int y = -1; y <= 1; y++)
            {
                floors.Add(MakeFloor("Floor_" + x + "_" + y, new Vector2(x, y)));
            }
        }
        scrFloor portal = MakeFloor("ContinuePortal", new Vector2(5f, 0f));
        portal.isportal = true;
        portal.levelnumber = Portal.Continue;
        portal.CheckPortalSprite();
        floors.Add(portal);
        BuildController(floors, false, "");
        scrController.instance.currentState = States.PlayerControl;
        PlaceBoth(floors[13]);
        PlaySong("scnLevelSelect");
    }

    internal static void BuildLevel(string level)
    {
        SceneManager.LoadScene("scnGame");
        GameObject game = new GameObject("Game");
        scnGame.instance = game.AddComponent<scnGame>();
        scnLevelSelect.instance = null;
        LevelSelectBase.instance = null;
        List<scrFloor> floors = new List<scrFloor>();
        for (int i = 0; i < 24; i++)
        {
            floors.Add(MakeFloor("Floor_" + i, new Vector2(i, 0f)));
        }
        GCS.internalLevelName = level;
        GCS.customLevelId = "";
        ADOBase.currentLevel = level;
        BuildController(floors, true, level);
        levelFloor = 0;
        scrController.instance.currentState = States.Start;
        PlaceBoth(floors[0]);
        PlaySong(level);
    }

    // The host's part of a frame: the level leaves Start once the player presses a
    // key or the level is skipped to, and on autoplay the planets advance one floor a beat until the end.
    internal static void Tick()
    {
        scrController controller = scrController.instance;
        if (controller == null)
        {
            return;
        }
        if (controller.currentState == States.Start && (controller.levelWasSkipped || Input.pressedThisFrame.Count > 0))
        {
            controller.currentState = States.PlayerControl;
            nextBeatAt = Time.unscaledTime + Beat;
        }
        if (ADOBase.lm.isgameworld && controller.currentState == States.PlayerControl && controller.playerOne.auto &&
            Time.unscaledTime >= nextBeatAt)
        {
            nextBeatAt = Time.unscaledTime + Beat;
            if (levelFloor + 1 < ADOBase.lm.listFloors.Count)
            {
                levelFloor++;
                PlaceBoth(ADOBase.lm.listFloors[levelFloor]);
            }
            else
            {
                controller.currentState = States.Won;
            }
        }
    }

    // The player's move onto a floor; refused while the game ignores the player.
    internal static bool Step(scrFloor floor)
    {
        scrController controller = scrController.instance;
        if (controller == null || floor == null || !controller.playerOne.responsive)
        {
            return false;
        }
        if (ADOBase.lm.isgameworld)
        {
            levelFloor = ADOBase.lm.listFloors.IndexOf(floor);
        }
        PlaceBoth(floor);
        return true;
    }

    internal static AudioClip MakeSong(string name, float seconds)
    {
        AudioClip clip = AudioClip.Make(name, seconds);
        List<Object> songs;
        if (!Resources.assets.TryGetValue("Songs", out songs))
        {
            songs = new List<Object>();
            Resources.assets["Songs"] = songs;
        }
        songs.Add(clip);
        return clip;
    }

    // The chosen planet stands on the floor; the other orbits one unit beside it.
    private static void PlaceBoth(scrFloor floor)
    {
        scrController controller = scrController.instance;
        Vector3 position = floor.transform.position;
        scrPlanet other = controller.chosenPlanet == controller.planetRed ? controller.planetBlue : controller.planetRed;
        controller.chosenPlanet.MovePlanet(new Vector2(position.x, position.y), true, floor);
        other.MovePlanet(new Vector2(position.x + 1f, position.y), true, floor);
    }

    private static void BuildController(List<scrFloor> floors, bool gameWorld, string level)
    {
        EnsureAssets();
        GameObject controllerObject = new GameObject("Controller");
        scrController controller = controllerObject.AddComponent<scrController>();
        scrController.instance = controller;
        scrUIController.instance = controllerObject.AddComponent<scrUIController>();
        controller.levelName = level;
        controller.currentState = States.None;
        controller.planetRed = MakePlanet("PlanetRed", new Color(0.9f, 0.2f, 0.2f, 1f));
        controller.planetBlue = MakePlanet("PlanetBlue", new Color(0.2f, 0.4f, 0.95f, 1f));
        controller.chosenPlanet = controller.planetRed;
        GameObject cameraObject = new GameObject("Main Camera");
        cameraObject.AddComponent<Camera>();
        controller.camy = cameraObject.AddComponent<scrCamera>();
        cameraObject.transform.position = new Vector3(0f, 0f, -10f);
        scrLevelMaker maker = new scrLevelMaker();
        maker.isgameworld = gameWorld;
        maker.listFloors = floors;
        ADOBase.lm = maker;
        ADOBase.playerManager = new PlayerManager();
    }

    private static void PlaySong(string sceneName)
    {
        if (AudioManager.Instance == null)
        {
            GameObject managers = new GameObject("AudioManager");
            Object.DontDestroyOnLoad(managers);
            AudioManager.Instance = managers.AddComponent<AudioManager>();
            scrConductor conductor = managers.AddComponent<scrConductor>();
            conductor.song = managers.AddComponent<AudioSource>();
            conductor.song2 = managers.AddComponent<AudioSource>();
            conductor.song3 = managers.AddComponent<AudioSource>();
            scrConductor.instance = conductor;
            MakeSong("LevelSelect_Theme", 96f);
            MakeSong("Tutorial_Loop", 64f);
            MakeSong("sndHitsound", 0.2f);
        }
        AudioSource song = scrConductor.instance.song;
        song.clip = sceneName == "scnLevelSelect" ? FindSong("LevelSelect_Theme")
            : AudioManager.Instance.FindOrLoadAudioClip(sceneName, sceneName, true);
        song.Play();
    }

    private static AudioClip FindSong(string name)
    {
        List<Object> songs = Resources.assets["Songs"];
        for (int i = 0; i < songs.Count; i++)
        {
            if (songs[i].name == name)
            {
                return (AudioClip)songs[i];
            }
        }
        return null;
    }

    private static void EnsureAssets()
    {
        if (circleSprite != null)
        {
            return;
        }
        Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
        Color[] pixels = new Color[32 * 32];
        for (int y = 0; y < 32; y++)
        {
            for (int x = 0; x < 32; x++)
            {
                float dx = x - 15.5f;
                float dy = y - 15.5f;
                pixels[y * 32 + x] = dx * dx + dy * dy <= 256f ? Color.white : new Color(1f, 1f, 1f, 0f);
            }
        }
        texture.SetPixels(pixels);
        texture.Apply();
        texture.name = "planet";
        circleSprite = Sprite.Create(texture, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 32f);
        circleSprite.name = "planet";
        spriteMaterial = new Material(Shader.Find("Sprites/Default"));
        spriteMaterial.name = "Sprites-Default";
        tailMaterial = new Material(Shader.Find("Particles/Standard Unlit"));
        tailMaterial.name = "PlanetTail";
    }

    private static scrFloor MakeFloor(string name, Vector2 position)
    {
        EnsureAssets();
        GameObject floorObject = new GameObject(name);
        floorObject.transform.position = new Vector3(position.x, position.y, 0f);
        scrFloor floor = floorObject.AddComponent<scrFloor>();
        floor.floorRenderer = floorObject.AddComponent<FloorRenderer>();
        floor.legacyFloorSpriteRenderer = floorObject.AddComponent<SpriteRenderer>();
        floor.legacyFloorSpriteRenderer.sprite = circleSprite;
        floor.legacyFloorSpriteRenderer.sharedMaterial = spriteMaterial;
        floor.iconsprite = MakeChildSprite(floorObject, "Icon");
        floor.topGlow = MakeChildSprite(floorObject, "TopGlow");
        floor.bottomGlow = MakeChildSprite(floorObject, "BottomGlow");
        floor.arguments = "";
        floor.CheckPortalSprite();
        return floor;
    }

    private static SpriteRenderer MakeChildSprite(GameObject parent, string name)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        SpriteRenderer renderer = child.AddComponent<SpriteRenderer>();
        renderer.sprite = circleSprite;
        renderer.sharedMaterial = spriteMaterial;
        return renderer;
    }

    private static scrPlanet MakePlanet(string name, Color color)
    {
        GameObject planetObject = new GameObject(name);
        scrPlanet planet = planetObject.AddComponent<scrPlanet>();
        GameObject rendererObject = new GameObject("PlanetRenderer");
        rendererObject.transform.SetParent(planetObject.transform, false);
        PlanetRenderer renderer = rendererObject.AddComponent<PlanetRenderer>();
        renderer.sprite = new PlanetSprite();
        renderer.sprite.meshRenderer = MakeChildSprite(rendererObject, "Sprite");
        GameObject tailObject = new GameObject("Tail");
        tailObject.transform.SetParent(rendererObject.transform, false);
        renderer.tail = tailObject.AddComponent<ParticleSystem>();
        tailObject.GetComponent<ParticleSystemRenderer>().sharedMaterial = tailMaterial;
        renderer.SetPlanetColor(color);
        renderer.SetTailColor(color);
        renderer.tail.Play();
        planet.planetRenderer = renderer;
        return planet;
    }
}
