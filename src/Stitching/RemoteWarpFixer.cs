/*
 * Each LateUpdate walks the player list and records every car's sphere-rigidbody position in a
 * dictionary keyed by car controller, then compares it with the position stored on the previous
 * frame. For cars this client doesn't own, a jump longer than the threshold teleports the car to
 * the spot it already reached, passing its rotation, forward direction and velocities, and logs
 * the distance. The dictionary is emptied whenever there is no player manager or player list.
 */
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;
using BepInEx.Logging;

namespace SlipSkidGauntlet.Stitching
{
    /// <summary>
    /// Smooths over the occasional big teleport of a remote player's car.
    ///
    /// Every frame the position of each player's car body is remembered.
    /// When a remote player's car body moves more than
    /// <see cref="JumpMetres"/> in a single frame, the car is teleported
    /// again at its new position, so the game's own car state is resynced
    /// there.
    /// </summary>
    internal sealed class RemoteWarpFixer : MonoBehaviour
    {
        /// <summary>
        /// The check works on squared lengths: 40 × 40 = 1600, so a 50 m jump (2500) triggers a
        /// resync and a 39 m one (1521) doesn't.
        /// </summary>
        private const float JumpMetres = 40f;

        private void LateUpdate()
        {
            var pm = Game.PlayerManager.instance;
            if (pm == null || pm.players == null)
            {
                _last.Clear();
                return;
            }

            foreach (var player in pm.players)
            {
                var net = player != null ? player.playerNetworking : null;
                var car = net != null ? net.carController : null;
                if (car == null || car.sphereRigidbody == null || car.car == null)
                {
                    continue;
                }

                var pos = car.sphereRigidbody.position;
                // A car's first frame has no stored entry, so it is only recorded. Owned cars are
                // recorded every frame but never compared.
                if (_last.TryGetValue(car, out var prev) && !net.IsOwner)
                {
                    // Only for REMOTE bodies. The local body is never touched.
                    if ((pos - prev).sqrMagnitude > JumpMetres * JumpMetres)
                    {
                        // The Teleport resyncs the game's own state at the
                        // position the body warped to.
                        var body = car.sphereRigidbody;
                        car.Teleport(pos, car.car.rotation, car.car.forward,
                            body.velocity, body.angularVelocity);

                        Plugin.Log.LogInfo(
                            $"[{PluginInfo.PLUGIN_NAME}] Snapped {player.DisplayNameRaw}'s car body after a " +
                            $"{Vector3.Distance(pos, prev):F0} m warp.");
                    }
                }

                _last[car] = pos;
            }
        }

        private readonly Dictionary<Player.SphereCarController, Vector3> _last =
            new Dictionary<Player.SphereCarController, Vector3>();

    }

}
