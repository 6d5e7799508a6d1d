/*
 * Stand-in for the racing game's players (namespace Player): the per-player data, whose primary
 * colour is painted from a small palette into the car's paint, its networking component and the
 * sphere-based car controller. An owned car rolls on at its sphere's velocity (no grip, no
 * gravity), and Teleport moves the car and its physics sphere and sets their velocities.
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

        /// <summary>The colours a primary colour index picks, repeating past the end.</summary>
        private static readonly Color32[] Palette =
        {
            new Color32(220, 40, 40, 255), new Color32(40, 90, 220, 255), new Color32(250, 200, 30, 255), new Color32(40, 180, 70, 255),
            new Color32(240, 120, 30, 255), new Color32(150, 60, 200, 255), new Color32(240, 240, 240, 255), new Color32(30, 30, 30, 255),
        };

        /// <summary>Sets the car's primary colour and paints it into _PlayerPrimaryColor of the car's materials.</summary>
        public void SetPrimaryColor(int colorIndex)
        {
            primaryColor = colorIndex;
            var car = playerNetworking != null && playerNetworking.carController != null ? playerNetworking.carController.car : null;
            if (car == null) return;
            foreach (var renderer in car.GetComponentsInChildren<Renderer>(true))
            {
                foreach (var material in renderer.sharedMaterials)
                {
                    if (material != null && material.HasProperty("_PlayerPrimaryColor"))
                        material.SetColor("_PlayerPrimaryColor", Palette[Mathf.Abs(colorIndex) % Palette.Length]);
                }
            }
        }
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

        /// <summary>Rolls an owned car, sphere and body, on at the sphere's velocity.</summary>
        private void Update()
        {
            var owner = GetComponent<PlayerNetworking>();
            if (sphereRigidbody == null || owner == null || !owner.IsOwner) return;
            var step = sphereRigidbody.velocity * Time.deltaTime;
            sphereRigidbody.position += step;
            if (car != null) car.position += step;
        }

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
