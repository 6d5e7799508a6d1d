/*
 * Stand-in for the racing game's players (namespace Player): the per-player data, its networking
 * component and the sphere-based car controller, whose Teleport moves the car and its physics
 * sphere and sets their velocities.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Player
{
    /// <summary>One player in the session.</summary>
    public class PlayerData : NetworkBehaviour
    {
        /// <summary>Where the player is controlled from.</summary>
        public enum PlayerType
        {
            /// <summary>Controlled on this machine.</summary>
            LOCAL_PLAYER,
            /// <summary>Controlled on another machine.</summary>
            NETWORK_PLAYER,
        }

        /// <summary>Local or remote.</summary>
        public PlayerType type;
        /// <summary>The input device the player uses.</summary>
        public InputDevice device;
        /// <summary>The player's networked car.</summary>
        public PlayerNetworking playerNetworking;
        /// <summary>True once the player has loaded the map.</summary>
        public NetworkVariable<bool> loadedMap = new NetworkVariable<bool>();
        /// <summary>Index of the car's primary colour.</summary>
        public int primaryColor;

        /// <summary>The name as typed.</summary>
        public string DisplayNameRaw { get; set; }

        /// <summary>Sets the car's primary colour.</summary>
        public void SetPrimaryColor(int colorIndex) => primaryColor = colorIndex;
    }

    /// <summary>A player's networked car.</summary>
    public class PlayerNetworking : NetworkBehaviour
    {
        /// <summary>The car's controller.</summary>
        public SphereCarController carController;
    }

    /// <summary>Drives a car that rolls on a physics sphere.</summary>
    public class SphereCarController : MonoBehaviour
    {
        /// <summary>The physics sphere.</summary>
        public Rigidbody sphereRigidbody;
        /// <summary>The car's visible body.</summary>
        public Transform car;

        /// <summary>Moves the car and its sphere to position and sets their motion.</summary>
        public void Teleport(Vector3 position, Quaternion rotation, Vector3 forward, Vector3 velocity, Vector3 angularVelocity)
        {
            car.position = position;
            car.rotation = rotation;
            sphereRigidbody.transform.position = position;
            sphereRigidbody.position = position;
            sphereRigidbody.velocity = velocity;
            sphereRigidbody.angularVelocity = angularVelocity;
        }
    }
}
