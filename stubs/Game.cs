// Stands in for Super Battle Golf's own classes (the game's assembly): they hold the state that the host's part
// sets, with no game logic.
using UnityEngine;

public static class GameManager
{
    public static PlayerInfo LocalPlayerInfo { get; set; }
}

public class PlayerInfo : MonoBehaviour
{
    public PlayerGolfer AsGolfer => GetComponent<PlayerGolfer>();
}

public class PlayerId : MonoBehaviour
{
    public string PlayerName { get; set; }
}

public class PlayerGolfer : MonoBehaviour
{
    public GolfBall OwnBall { get; set; }
}

public class GolfBall : MonoBehaviour
{
    public Rigidbody Rigidbody => GetComponent<Rigidbody>();
}

public class PlayerSpectator : MonoBehaviour
{
    public bool IsSpectating { get; set; }
    public GolfBall TargetBall { get; set; }
    public PlayerInfo TargetPlayer { get; set; }
}
