/*
 * Drives the shared boat onto a lagoon's single boost pad and checks its speed and speed cap
 * afterwards. RunOntoPad builds the scene, sets or clears the driver, places and launches the
 * boat, and steps the engine. Park clears the driver and velocity so no test leaves the boat
 * moving. Tests that change Config.RampBoost values save them first and restore them in finally.
 */
using BoomLagoon.Example;
using UnityEngine;
using Xunit;

namespace BoomLagoon.Tests
{
    public class RampTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the host is ensured before every test in
        /// this class.
        /// </summary>
        public RampTests() => Host.Ensure();

        // Travels to a lagoon holding only the ramp, puts the boat 8 units short of the pad heading at it at 5 u/s,
        // and runs until it speeds up or 1.2 s have passed; returns the boat.
        private static Boat RunOntoPad(bool driven)
        {
            Transform pad = null;
            LagoonLayout.Travel(h => pad = LagoonLayout.AddRamp(h));
            Boat boat = BoatManager.Instance.Boat;
            boat.Driver = driven ? Player.LocalPlayer : null;
            // (0.6, 0, 0.8) has length 1, so the start is exactly 8 units from the pad and the
            // launch speed is exactly 5.
            Vector3 heading = new Vector3(0.6f, 0f, 0.8f);
            Vector3 start = pad.position - heading * 8f;
            // The start is flattened to y = 0 whatever the pad's height.
            boat.transform.SetPositionAndRotation(new Vector3(start.x, 0f, start.z), Quaternion.LookRotation(heading));
            boat.Rigidbody.linearVelocity = heading * 5f;
            // The loop runs at most 60 steps of 0.02 s, which is 1.2 s. It stops early once Speed
            // passes 6, which only a boost can do from a 5 u/s launch.
            for (int i = 0; i < 60 && boat.Speed < 6f; i++) Engine.Step(0.02f);
            return boat;
        }

        private static void Park(Boat boat)
        {
            boat.Driver = null;
            boat.Rigidbody.linearVelocity = Vector3.zero;
        }

        [Fact]
        public void Ramp_DrivenBoatEnteringPad_LeavesAtBoostSpeedAlongHeading()
        {
            Boat boat = RunOntoPad(true);
            try
            {
                Assert.Contains("[Ramp] Found 1 boost pad(s).", Host.LogText());
                Vector3 v = boat.Rigidbody.linearVelocity;
                // The default boost is 20, and the range allows a speed slightly under it once the
                // step ends.
                Assert.InRange(v.magnitude, 19f, 20.01f);
                Assert.True(Vector3.Angle(v, boat.transform.forward) < 1f);
                // A boost of 20 leaves the speed cap at its default.
                Assert.Equal(Boat.DefaultMaxSpeed, boat.MaxSpeed);
            }
            finally { Park(boat); }
        }

        [Fact]
        public void Ramp_BoostAboveTopSpeed_LiftsTheCapAndRestoresItAsTheBoatSlows()
        {
            float speed = Config.RampBoost.BoostSpeed.Value;
            // A boost of 80 is meant to exceed the boat's top speed, so the cap has to be raised
            // to at least 80.
            Config.RampBoost.BoostSpeed.Value = 80f;
            Boat boat = null;
            try
            {
                boat = RunOntoPad(true);
                Assert.True(boat.Speed > 50f);
                Assert.True(boat.MaxSpeed >= 80f);
                // After 2 s of simulation, the boat must have slowed to 50 or less and the cap
                // must be back at its default.
                Engine.Run(2f);
                Assert.True(boat.Speed <= 50f);
                Assert.Equal(Boat.DefaultMaxSpeed, boat.MaxSpeed);
            }
            finally
            {
                Config.RampBoost.BoostSpeed.Value = speed;
                if (boat != null) Park(boat);
            }
        }

        [Fact]
        public void Ramp_EmptyBoatNeedsRequireDriverOff_AndDisabledPadsDoNothing()
        {
            bool requireDriver = Config.RampBoost.RequireDriver.Value, enabled = Config.RampBoost.Enabled.Value;
            // RequireDriver is on by default, so an empty boat gets no boost and stays under 6.
            Boat boat = RunOntoPad(false);
            try
            {
                Assert.True(boat.Speed < 6f);
                // With RequireDriver off, the same empty run goes above 15.
                Config.RampBoost.RequireDriver.Value = false;
                boat = RunOntoPad(false);
                Assert.True(boat.Speed > 15f);
                // With the pads disabled, even a driven boat gets no boost.
                Config.RampBoost.Enabled.Value = false;
                boat = RunOntoPad(true);
                Assert.True(boat.Speed < 6f);
            }
            finally
            {
                Config.RampBoost.RequireDriver.Value = requireDriver;
                Config.RampBoost.Enabled.Value = enabled;
                Park(boat);
            }
        }
    }
}
