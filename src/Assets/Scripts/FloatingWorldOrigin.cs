using System.Collections.Generic;
using UnityEngine;

// All world objects hang under the origin; it moves back when the first player gets far from the world's centre.
public class FloatingWorldOrigin : MonoBehaviour
{
    private const float shiftDistance = 1000f;

    public static Transform origin;
    public static List<Transform> players = new List<Transform>();
    public static List<PlayerInteract> playerInteracts = new List<PlayerInteract>();

    public Canvas pauseMenu;

    private void Awake()
    {
        origin = transform;
        players.Clear();
        players.Add(origin);
        playerInteracts.Clear();
    }

    private void LateUpdate()
    {
        if (players.Count == 0 || !players[0] || players[0] == origin)
            return;

        Vector3 playerPosition = players[0].position;
        if (playerPosition.magnitude > shiftDistance)
            origin.position -= playerPosition;
    }
}
