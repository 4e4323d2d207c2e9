// Stand-in for the game itself, which can't be had here: the level, the round, the day clock, level
// generation and the chat, with only the members the plug-in uses. Whoever plays the game sets the
// fields. Methods that Harmony patches are NoInlining, or a caller could run the inlined original
// and skip the patch.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class SelectableLevel
{
    public int levelID;
    public string sceneName;
    public string PlanetName;
    public bool planetHasTime = true;
}

public class StartOfRound
{
    public static StartOfRound Instance;

    public SelectableLevel currentLevel;
    public int randomMapSeed;
    public bool inShipPhase = true;
    public bool shipHasLanded;

    /// <summary>The day is over: the ship leaves the moon for orbit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndOfGame()
    {
        shipHasLanded = false;
        inShipPhase = true;
    }

    /// <summary>The engine's call when the round goes away, as on leaving a session.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
    }
}

public class TimeOfDay
{
    public static TimeOfDay Instance;

    public float globalTimeSpeedMultiplier = 1f;
    public bool currentDayTimeStarted;
    public float timeUntilDeadline;
    public float globalTime;

    /// <summary>How many times the clock was sent to everyone.</summary>
    public int SyncCalls;

    /// <summary>The host sends its clock to every PC, and every PC, the host too, takes it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncTimeClientRpc(float time, int deadline)
    {
        SyncCalls++;
        globalTime = time;
        timeUntilDeadline = deadline;
    }
}

public class RoundManager
{
    /// <summary>Loads the landing's level on every PC.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateNewFloor()
    {
    }
}

public class HUDManager
{
    public static HUDManager Instance;

    /// <summary>Every line shown in this PC's chat.</summary>
    public readonly List<string> Chat = new List<string>();

    public void AddChatMessage(string chatMessage, string nameOfUserWhoTyped = "", int playerWhoSent = -1, bool dontRepeat = false)
        => Chat.Add(chatMessage);
}
