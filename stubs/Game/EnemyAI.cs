// Stand-in for the game's enemies (the game is not available here): EnemyAI's state, its interval loop and
// the helpers the enemies call, and the enemy classes the plug-in names.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public abstract class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public bool isEnemyDead;
    public bool isOutside;
    public int currentBehaviourStateIndex;
    public PlayerControllerB targetPlayer;
    public float AIIntervalTime = 0.2f;
    public Transform eye;
}

public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;
    public bool canCollideWithEnemies;
}

public class MaskedPlayerEnemy : EnemyAI
{
}

public class FlowermanAI : EnemyAI
{
}

public class CrawlerAI : EnemyAI
{
}

public class GiantKiwiAI : EnemyAI
{
}

public class JesterAI : EnemyAI
{
}

public class DressGirlAI : EnemyAI
{
}

public class CentipedeAI : EnemyAI
{
}

public class AISearchRoutine
{
    public bool inProgress;
}
