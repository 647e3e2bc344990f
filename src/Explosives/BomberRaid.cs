using System;
using BepInEx;
using BoomLagoon.Net;
using FishNet;
using FishNet.Connection;
using FishNet.Managing.Timing;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;

namespace BoomLagoon.Explosives
{
    /// <summary>
    /// Runs the Bomber's lap around the island and, every raid interval,
    /// releases an ABomb above the FatManBomb.
    /// 
    /// The host owns the schedule; each raid is stamped with its drop
    /// time, so every client releases the Fat Man at the same moment.
    /// </summary>
    public class BomberRaid : MonoBehaviour
    {
        internal static BomberRaid Instance { get; private set; }

        private const float NoseDownSeconds = 3f;
        private const float MissedRaidGraceSeconds = 5f;
        private const float FallGiveUpDepth = 100f;
        private const float MaxImpactHoldSeconds = 2f;
        private const double LegLeadSeconds = 3d;
        private const double LegDropMarginSeconds = 0.5;
        private const double MinLegSeconds = 5d;
        private const float RotationBlendSeconds = 4f;
        private const float MaxBankDegrees = 40f;
        private const float Gravity = 9.81f;
        private const float ImpactPointTimeoutSeconds = 30f;

        private Animation _anim;
        private AnimationState _lap;
        private Transform _plane;
        private Transform _bomb;
        private AudioSource _siren;

        private Vector3 _bayLocalPos;
        private Quaternion _bayLocalRot;
        private Vector3 _bayLocalScale;
        private Rigidbody _rig;
        private Renderer[] _bombRenderers;

        /// <summary>Raid index (drop time = <see cref="_circle"/> epoch + i × period) of the next
        /// drop to release; -1 before the schedule has started counting for this circle.</summary>
        private long _nextRaid = -1;
        private bool _sirenStarted;
        /// <summary>The last bomber enabled state applied to the plane, so the per-frame
        /// visibility check costs nothing. -1 = not yet applied, so the first frame shows or hides the
        /// plane according to the setting without waiting for it to change.</summary>
        private int _shownEnabled = -1;
        /// <summary>Where the plane root sits on the island when the baked circle is live; the recentring in
        /// <see cref="ApplyRoot"/> is measured from here.</summary>
        private Vector3 _basePosition;
        /// <summary>The plane's height when <see cref="_basePosition"/> was captured. A raised
        /// flight level moves the plane's world height by the difference.</summary>
        private float _bakedAltitude;
        private const float JumpMeters = 8f;
        private const float EngineDepth = 0.5f;
        private const int PerimeterSamples = 72;
        private const float ClipStep = 0.002f;

        /// <summary>The current flight plan; <see cref="BomberFlightPlan.Baked"/> until the host's
        /// reply here, which is the Fat Man circle flown exactly as before.</summary>
        private BomberFlightPlan _plan = BomberFlightPlan.Baked;
        private string _planRaw;
        /// <summary>The plan in force before the current one, held so its leg can still be flown.</summary>
        private BomberFlightPlan _prevPlan = BomberFlightPlan.Baked;
        private BomberCircle _prevCircle = BomberCircle.BakedHome;
        /// <summary>The circle the schedule currently counts, and the circle whose lap the plane is flying
        /// when there is no leg to fly.</summary>
        private BomberCircle _circle = BomberCircle.BakedHome;
        private Quaternion _noseOffset = Quaternion.identity;
        private Vector3 _phase0Offset;
        private Quaternion _phase0Rot;
        private Vector2 _phase0Dir;
        /// <summary>The bomb bay's horizontal offset from the plane root: the doors have to pass over the
        /// target, so the destination is aimed at the root's position rather than the target itself.</summary>
        private Vector2 _bayOffset;
        /// <summary>Ground arc length of one pass of the clip.</summary>
        private float _lapPerimeter;
        private FlightLeg _leg;
        private int _legSeq = -1;
        private bool _inLeg;
        private double _legStartT;
        private Quaternion _legStartRot;
        /// <summary>When the fall target's activation was first seen; -1 until then.</summary>
        private float _activationSeenAt = -1f;
        private bool _scheduleHalted;
        private bool _kit;
        /// <summary>The parent an impact point is created under.</summary>
        private Transform _impactParent;

        private bool _holding;
        private float _holdDeadline;
        private int _releaseActivationCount;
        private bool _falling;
        private float _fallStartTime;
        private Quaternion _fallStartRot;
        private Quaternion _noseDownRot;
        private FatManBombTarget _fallTarget;
        private float _impactY;
        private FatManBombTarget _impact;
        private float _impactDisposeAt;
        private FatManBombTarget _homeTarget;
        private FatManBombTarget _measuredTarget;
        private Bounds _targetBounds;

        private const float HudZoneRadius = 240f;
        private const float HudWarnScale = 1.25f;
        private const string HudIncomingText = "BOMB INCOMING";
        private const string HudEnRouteText = "Bomber in bound";
        private BombTimerHud _hud;
        private string _hudText;
        private int _hudSeconds = -1;

        #region Flight schedule

        /// <summary>
        /// Hands the bomber over to the host's flight schedule, lap and
        /// clip having been measured at game start (<see cref="MeasureClip"/>).
        /// </summary>
        public void Init(Animation anim, Transform plane, Transform bomb,
            AudioSource siren, bool kit, Transform impactParent)
        {
            _kit = kit;
            _impactParent = impactParent;
            _plane = plane;
            _bomb = bomb;
            _siren = siren;
            _bayLocalPos = bomb.localPosition;
            _bayLocalRot = bomb.localRotation;
            _bayLocalScale = bomb.localScale;
            _bombRenderers = bomb.GetComponentsInChildren<Renderer>(true);
            _fade = GetComponent<BomberFade>();
            _bakedAltitude = plane.position.y;
            _basePosition = transform.position;
            ApplyRoot(HomeRootXZ());

            _anim = anim;
            StartLap();
            if (_lap != null) MeasureClip();
            else Plugin.Log?.LogWarning("[Bomber] No BomberCircle clip on the Bomber's Animation; "
                + "the plane won't circle or take queued raids.");

            // A kit looks for no home target.
            _homeTarget = kit ? null : FindHomeTarget();
            MeasureTarget(_homeTarget);

            _plan = BomberFlightPlan.Baked;
            _planRaw = null;
            _prevPlan = BomberFlightPlan.Baked;
            _prevCircle = BomberCircle.BakedHome;
            _circle = BomberCircle.BakedHome;
            _leg = null;
            _legSeq = -1;
            _inLeg = false;
            // -1 = the schedule counts from the first frame that shows it.
            _nextRaid = -1;
            Instance = this;

            Plugin.Log?.LogInfo($"[Bomber] Ready{(kit ? " (raid kit, away from the lagoon)" : "")}: "
                + $"raid every {RaidPeriod():F0}s, lap {LapSeconds():F0}s, "
                + $"altitude {HostSettings.Altitude:F0}m, "
                + $"siren {(_siren != null ? "found" : "MISSING")}.");
        }

        /// <summary>
        /// Starts the clip: culling off, so it animates however the plane
        /// is positioned; the clip is then positioned by code.
        /// </summary>
        private void StartLap()
        {
            _lap = null;
            if (_anim == null || _anim.clip == null) return;
            // Culling is off so the clip poses the plane even when it is off screen, since
            // positions are read from it.
            _anim.cullingType = AnimationCullingType.AlwaysAnimate;
            _anim.Play(_anim.clip.name);
            _lap = _anim[_anim.clip.name];
            // Speed zero stops the clip advancing on its own; its time is set from the network
            // clock every frame.
            _lap.speed = 0f;
            _lap.wrapMode = WrapMode.Loop;
        }

        /// <summary>
        /// Measured once, before the first frame: the plane's offset and
        /// rotation at the head of the lap, the bay's offset from the root,
        /// the lap's ground length, and the nose offset between the flight
        /// frame and the model at the head of the orbit, so the plane can be
        /// flown as a body on a leg.
        /// </summary>
        private void MeasureClip()
        {
            float t = _lap.normalizedTime;
            Vector3 zero = OffsetAt(0f);
            _phase0Offset = zero;
            _phase0Rot = _plane.rotation;
            // The bay offset is measured at phase zero; it is subtracted from targets so the bomb,
            // not the root, passes over them.
            _bayOffset = XZ(BombBounds().center - transform.position);
            Vector3 step = OffsetAt(ClipStep);
            Vector3 back = OffsetAt(1f - ClipStep);
            _phase0Dir = (XZ(step) - XZ(back)).normalized;
            float perimeter = 0f;
            Vector3 prev = zero;
            for (int i = 1; i <= PerimeterSamples; i++)
            {
                Vector3 p = OffsetAt((float)i / PerimeterSamples);
                perimeter += Vector2.Distance(XZ(prev), XZ(p));
                prev = p;
            }
            _lapPerimeter = perimeter;

            // The nose lead is the orientation difference between the frame the clip flies
            // and where the model is pointing at the head of the orbit.
            float ds = Vector2.Distance(XZ(step), XZ(zero));
            if (ds > 1e-4f)
            {
                // This is the second difference of position over the squared step length, an
                // estimate of the path's curvature vector at the head of the lap.
                Vector2 curvature = (XZ(step) - 2f * XZ(zero) + XZ(back)) / (ds * ds);
                Quaternion framed = FlightFrame(_phase0Dir, curvature, (float)(_lapPerimeter / LapSeconds()));
                // The nose offset maps the computed flight frame onto the model's real rotation,
                // so legs fly the model with the same attitude the clip gives it.
                _noseOffset = Quaternion.Inverse(framed) * _phase0Rot;
            }

            // The clip is put back to the time it had before sampling, so measuring leaves no
            // visible pose change.
            PoseLap(t);
        }

        /// <summary>The plane's clip position relative to the island-root pivot at one normalised time.</summary>
        private Vector3 OffsetAt(float normalizedTime)
        {
            PoseLap(normalizedTime);
            return _plane.position - transform.position;
        }

        /// <summary>Samples one frame of the clip onto the plane.</summary>
        private void PoseLap(float normalizedTime)
        {
            _lap.normalizedTime = normalizedTime;
            _anim.Sample();
        }

        /// <summary>
        /// Where Bomber is in its timetable: fly the plane along its lap
        /// or leg and release bombs as the host's stamped raids fall due.
        /// </summary>
        private void Update()
        {
            if (_bomb == null) return;

            // The host's setting turns the plane, its siren and the raid schedule off, and back on
            // the frame it's set again.
            bool enabled = HostSettings.BomberEnabled;
            // The int compare also catches the first frame, when nothing has yet been applied.
            if ((enabled ? 1 : 0) != _shownEnabled) SetBomberActive(enabled);
            if (!enabled) return;

            double now = NetTime();
            ReadPlan();
            // Only the host plans legs; clients follow the serialized plan it publishes.
            if (IsHost()) HostTickQueue(now);

            // A plan whose leg hasn't started yet: the plane stays on the circle it is leaving,
            // and no raids are scheduled meanwhile.
            bool faraway = !_plan.IsBaked && now < _plan.TStart;

            bool flying = FlyPlane(now);

            // A kit on its home circle never drops, and neither does a plan marked done.
            if (flying && !faraway
                && !(_kit && _circle.Home) && !_plan.Done) TickSchedule(now);
            else HaltSchedule();

            // Notice the fall target's activation before the held-state ticks, so the hold
            // ends on the frame it should.
            if (_falling || _holding)
            {
                if (_activationSeenAt < 0f && _fallTarget != null
                    && _fallTarget.ActivationCount != _releaseActivationCount)
                    _activationSeenAt = Time.time;
            }
            if (_falling) TickFall();
            else if (_holding) TickHold();

            if (IsHost()) HostTickRaidCompletion();
            TickImpactPoint();
        }

        /// <summary>
        /// Applies the host's air-raids setting: turning it off hides the plane, stops the siren, and releases the
        /// schedule (so nothing drops while it's off); turning it back on restarts the schedule fresh.
        /// </summary>
        private void SetBomberActive(bool enabled)
        {
            _shownEnabled = enabled ? 1 : 0;

            // Reset so the maneuver tracking starts over on the next shown frame.
            _tracked = false;
            _nextRaid = -1;
            _sirenStarted = false;
            if (!enabled)
            {
                // A drop in progress is returned to the bay and its impact point disposed of.
                if (_falling || _holding) ResetBomb();
                DisposeImpactPoint();
                if (_siren != null) _siren.Stop();
            }

            if (_plane != null) _plane.gameObject.SetActive(enabled);
            Plugin.Log?.LogInfo(enabled
                ? "[Bomber] Air raids on."
                : "[Bomber] Air raids off (host setting); bomber hidden.");
        }

        /// <summary>
        /// Picks up the host's flight plan when its reply lands. A plan
        /// that fails to read falls back to the baked circle; one with the
        /// same sequence number as the current plan is ignored.
        /// </summary>
        private void ReadPlan()
        {
            string raw = HostSettings.RaidPlan;
            // The raw string is compared first, so an unchanged plan costs no parse.
            if (raw == _planRaw) return;
            _planRaw = raw;
            var parsed = BomberFlightPlan.Parse(raw);
            if (parsed == null && !string.IsNullOrEmpty(raw))
                Plugin.Log?.LogWarning($"[Bomber] Couldn't read the host's flight plan '{raw}' "
                    + "(different BoomLagoon version?); keeping the home circle.");
            BomberFlightPlan plan = parsed ?? BomberFlightPlan.Baked;
            // A plan whose sequence number matches the current one is not treated as new, so the
            // leg is not restarted.
            if (plan.Seq == _plan.Seq) return;
            _prevPlan = _plan;
            // The old destination is kept so the plane can go on circling there until the new leg
            // starts.
            _prevCircle = _plan.Destination;
            _plan = plan;
            _leg = null;
            Plugin.Log?.LogInfo(plan.IsBaked
                ? "[Bomber] Flight plan reset to the FatManBomb circle."
                : $"[Bomber] New flight plan #{plan.Seq}: "
                + $"{(plan.Home ? "back to the FatManBomb" : $"to ({plan.TargetX:F0}, {plan.TargetZ:F0})")}, "
                + $"leaving in {plan.TStart - NetTime():F1}s, "
                + $"{plan.TArrive - plan.TStart:F0}s in the air.");
        }

        /// <summary>
        /// Puts the plane where its plan says it is: on the circle it is
        /// flying, or on the leg between one and the next. Returns whether
        /// the plane is on its circle, which the scheduler waits for.
        /// </summary>
        private bool FlyPlane(double now)
        {
            BomberCircle circle;
            // A baked plan, or one already arrived, flies the destination circle; a pending leg
            // keeps flying the previous plan's leg if that one is still under way.
            if (_plan.IsBaked || now >= _plan.TArrive)
            {
                circle = _plan.Destination;
            }
            else if (now >= _plan.TStart)
            {
                FlyLeg(_plan, now);
                return false;
            }
            else if (InLeg(_prevPlan, now))
            {
                FlyLeg(_prevPlan, now);
                return false;
            }
            else
            {
                circle = _prevCircle;
            }
            if (_inLeg) EndLeg();
            // Switching circles forgets the raid index and siren, because drop times are counted
            // from the new circle's epoch and period.
            if (!circle.SameAs(_circle))
            {
                _circle = circle;
                _nextRaid = -1;
                _sirenStarted = false;
                PlaceKitSiren();
            }
            ApplyRoot(RootXZ(circle));
            if (_lap != null)
            {
                // The lap phase comes from host time since the circle's epoch, so every client
                // shows the plane at the same point on the lap.
                double frac = (now - circle.Epoch) / CircleLap(circle);
                // Only the fractional part is kept, as the clip loops; a negative time before the
                // epoch still maps into the range 0 to 1.
                _lap.normalizedTime = (float)(frac - Math.Floor(frac));
            }
            return true;
        }

        private static bool InLeg(BomberFlightPlan plan, double t)
        {
            return !plan.IsBaked && t >= plan.TStart && t < plan.TArrive;
        }

        /// <summary>
        /// Flies the plane along a transit leg: its position from the leg's path, its nose along
        /// the motion and banked into the turn, blended from the pose it started the leg in and
        /// into the head-of-lap pose it ends on.
        /// </summary>
        private void FlyLeg(BomberFlightPlan plan, double now)
        {
            // A new leg is also detected by a changed start time, so a superseding plan restarts
            // the rotation blend from the current pose.
            if (!_inLeg || _legStartT != plan.TStart)
            {
                // First frame of this leg: the animation stops, and the leg starts from the pose
                // the plane is in.
                if (!_inLeg && _anim != null) _anim.enabled = false;
                _inLeg = true;
                _legStartT = plan.TStart;
                _legStartRot = _plane.rotation;
            }
            ApplyRoot(RootXZ(plan.Destination));
            Vector2 planXZ, dirXZ, curvXZ;
            float speedAt;
            SampleLeg(plan, now, out planXZ, out dirXZ, out curvXZ, out speedAt);
            Quaternion target = FlightFrame(dirXZ, curvXZ, speedAt) * _noseOffset;
            double legSeconds = Math.Max(0.001, plan.TArrive - plan.TStart);
            float elapsed = (float)(now - plan.TStart);
            float remaining = (float)(plan.TArrive - now);
            // Each blend takes at most a third of the leg, so the start and end blends never
            // overlap; a 6s leg blends over 2s at each end.
            float blend = Mathf.Min(RotationBlendSeconds, (float)legSeconds / 3f);
            if (elapsed < blend)
                target = Quaternion.Slerp(_legStartRot, target,
                    Mathf.SmoothStep(0f, 1f, elapsed / blend));
            if (remaining < blend)
                target = Quaternion.Slerp(_phase0Rot, target,
                    Mathf.SmoothStep(0f, 1f, remaining / blend));
            // The leg is flown at the head-of-lap height above the root, which is where the lap
            // resumes.
            float height = transform.position.y + _phase0Offset.y;
            _plane.SetPositionAndRotation(new Vector3(planXZ.x, height, planXZ.y), target);
        }

        /// <summary>
        /// Back to the animation once a leg is over.
        /// </summary>
        private void EndLeg()
        {
            _inLeg = false;
            if (_anim == null) return;
            _anim.enabled = true;
            StartLap();
        }

        /// <summary>
        /// A plan's leg geometry: from where and in which direction the plane left, to the head
        /// of the destination circle's lap, turning at the lap's radius.
        /// </summary>
        private FlightLeg BuildLeg(BomberFlightPlan plan)
        {
            // Aim at where the plane sits at the head of the destination circle's lap. Every client
            // derives the same leg from the parsed plan.
            Vector2 landing = RootXZ(plan.Destination) + XZ(_phase0Offset);
            // The turn radius is that of a circle with the lap's perimeter.
            float radius = _lapPerimeter / (2f * Mathf.PI);
            return new FlightLeg(plan.StartPos, plan.StartDir, landing, _phase0Dir, radius);
        }

        /// <summary>
        /// Where the plane is in a leg at one time on the host's clock: position, heading,
        /// horizontal curvature and speed. Rebuilds the leg when the plan is superseded.
        /// </summary>
        private void SampleLeg(BomberFlightPlan plan, double t,
            out Vector2 pos, out Vector2 dir, out Vector2 curvature, out float speed)
        {
            // The leg is cached per plan sequence number, since building it is deterministic from
            // the plan.
            if (_leg == null || _legSeq != plan.Seq)
            {
                _leg = BuildLeg(plan);
                _legSeq = plan.Seq;
            }
            double total = Math.Max(0.001, plan.TArrive - plan.TStart);
            float fraction = FlightLeg.DistanceFraction((float)((t - plan.TStart) / total),
                plan.FromLapSeconds, plan.ToLapSeconds, out float blend);
            _leg.Sample(fraction, out pos, out dir, out curvature);
            // Speed is the mean ground speed scaled by the blend factor from the distance profile,
            // so it follows acceleration between lap speeds.
            speed = _leg.Length / (float)total * blend;
        }

        /// <summary>
        /// The plane's orientation while it flies a leg: the nose along the heading, and the
        /// lift tilted by the turn's centripetal acceleration against gravity, the bank capped
        /// at <see cref="MaxBankDegrees"/>.
        /// </summary>
        private static Quaternion FlightFrame(Vector2 dir, Vector2 curvature, float speed)
        {
            Vector3 forward = new Vector3(dir.x, 0f, dir.y);
            if (forward.sqrMagnitude < 1e-8f) forward = Vector3.forward;
            Vector3 centripetal = new Vector3(curvature.x, 0f, curvature.y) * (speed * speed);
            // The centripetal term is capped at gravity times the tangent of the maximum bank,
            // which limits the tilt of the up vector to that bank angle.
            centripetal = Vector3.ClampMagnitude(centripetal, Gravity * Mathf.Tan(MaxBankDegrees * Mathf.Deg2Rad));
            // The up vector leans into the turn by the centripetal acceleration, giving a
            // coordinated bank.
            return Quaternion.LookRotation(forward, Vector3.up * Gravity + centripetal);
        }

        /// <summary>
        /// Where the plane's root goes for a circle: the baked spot for the home circle, and
        /// for any other one the spot that puts the bay over the target.
        /// </summary>
        private Vector2 RootXZ(BomberCircle circle)
        {
            return circle.Home ? HomeRootXZ() : circle.Target - _bayOffset;
        }

        private Vector2 HomeRootXZ()
        {
            return XZ(_basePosition);
        }

        /// <summary>
        /// The spot the home circle's bay passes over, at the baked height.
        /// </summary>
        private Vector3 HomeAnchor()
        {
            Vector2 stop = HomeRootXZ() + _bayOffset;
            return new Vector3(stop.x, _basePosition.y, stop.y);
        }

        private void ApplyRoot(Vector2 xz)
        {
            // A falling or held bomb is parented to the root: the root stays put until it is back.
            if (_falling || _holding) return;
            Vector3 pos = new Vector3(xz.x,
                _basePosition.y + HostSettings.Altitude - _bakedAltitude, xz.y);
            // The position is only written when it changes, so an unmoved root triggers no
            // transform update.
            if (transform.position != pos) transform.position = pos;
        }

        private static Vector2 XZ(Vector3 v) => new Vector2(v.x, v.z);

        private int _raidId;
        private FatManBombTarget _raidTarget;
        private float _raidDeadline;

        /// <summary>
        /// Whether a drop, its impact point or a raid is still in progress;
        /// the host plans no new leg while it is.
        /// </summary>
        internal bool Busy => _falling || _holding || _impact != null || _raidId != 0;

        /// <summary>
        /// Whether this is a raid kit, flown away from the lagoon.
        /// </summary>
        internal bool IsKit => _kit;

        /// <summary>
        /// The host's flight planner: activates queued raids and plans the
        /// leg out to them, ends a plan whose raid is gone, and plans the
        /// return to the FatManBomb once nothing is left to do away from it.
        /// </summary>
        private void HostTickQueue(double now)
        {
            if (_lap == null) return;

            // A transit is underway with no active raid: take the next queued one, or mark the
            // plan done when there is none.
            if (InLeg(_plan, now) && AirRaidQueue.Active == null)
            {
                if (AirRaidQueue.TryActivate(RaidIsland.CanFly, out var departed))
                {
                    PlanLeg(now, departed.Home, departed.Target, queued: true);
                    return;
                }
                // A plan with no raid left away from home is marked done so the schedule stops
                // dropping on that circle.
                if (!_plan.Home && !_plan.Done) HostSettings.SetRaidPlan(_plan.AsDone().Serialize());
                return;
            }

            // A leg still in flight is left alone; new plans are only drawn once the plane has
            // arrived.
            if (!_plan.IsBaked && now < _plan.TArrive) return;
            if (Busy) return;

            // A raid still owed its drop stays on the circle, and so does a plane whose next drop
            // is too close to leave before it.
            if (AirRaidQueue.Owed) return;
            // The host stays on the circle if the next drop would fall between now and the leg's
            // start plus a margin; with a 3s lead and 0.5s margin a drop 3.2s away blocks
            // planning.
            if ((!_kit || !_circle.Home) && NextDropAfter(now) - now < LegLeadSeconds + LegDropMarginSeconds) return;

            // A queued raid takes the sky next.
            if (AirRaidQueue.TryActivate(RaidIsland.CanFly, out var departure))
            {
                PlanLeg(now, departure.Home, departure.Target, queued: true);
                return;
            }

            if (_kit)
            {
                // Nothing left to drop: the kit's plan is done.
                if (!_plan.IsBaked && !_plan.Done) HostSettings.SetRaidPlan(_plan.AsDone().Serialize());
                return;
            }
            // Home and natural means the baked timetable is running, so no return leg is planned.
            if (_circle.Home && _circle.Natural) return; // home, on the baked circle: nothing else owed

            // Otherwise home it goes.
            PlanLeg(now, true, Vector2.zero, queued: false);
        }

        /// <summary>
        /// A handled raid is really over once its bomb blows - not the
        /// moment the queue let go.
        /// </summary>
        private void HostTickRaidCompletion()
        {
            if (_raidId == 0) return;
            if (_raidTarget != null)
            {
                if (_raidTarget.Detonated)
                {
                    AirRaidQueue.Complete(_raidId);
                    _raidId = 0;
                    _raidTarget = null;
                }
                else if (Time.time >= _raidDeadline)
                {
                    // A bomb that never went off: the plane isn't going
                    // to wait for one forever.
                    AirRaidQueue.ReleaseActive("its bomb never went off");
                    _raidId = 0;
                    _raidTarget = null;
                }
            }
            else if (!_falling && !_holding)
            {
                // Nothing to wait on: the raid ends the moment its flight lets go.
                AirRaidQueue.ReleaseActive("its bomb was lost");
                _raidId = 0;
            }
        }

        /// <summary>
        /// Publishes one leg of a plan - a queued raid's visit out, or the
        /// return to the FatManBomb: it leaves a few seconds from now, from
        /// where the plane will be then, and takes at least the minimum leg time.
        /// </summary>
        private void PlanLeg(double now, bool home, Vector2 target, bool queued)
        {
            // The leg starts a few seconds ahead so the plan can reach every client before its
            // start time; the starting pose is sampled at that future time.
            double legStart = now + LegLeadSeconds;
            Vector2 from;
            Vector2 fromDir;
            float fromLapSeconds;
            // If the plane will still be flying the current leg at the start time, the new leg
            // departs from that leg's sampled position and speed, otherwise from the circle.
            if (InLeg(_plan, legStart))
            {
                SampleLeg(_plan, legStart, out from, out fromDir, out _, out float legSpeed);
                // A leg speed is turned into an equivalent lap time so both ends of the leg share
                // one unit; the divisor is held above zero.
                fromLapSeconds = _lapPerimeter / Mathf.Max(0.001f, legSpeed);
            }
            else
            {
                var circle = _plan.Destination;
                SampleCircle(circle, legStart, out from, out fromDir);
                fromLapSeconds = (float)CircleLap(circle);
            }

            // A queued raid's circle gets its own raid period and a lap that divides it; the
            // return flies the host's own lap.
            float period = 0f, lap = 0f;
            if (queued)
            {
                period = (float)Math.Max(Config.Bomber.QueuedRaidDelaySeconds.Value,
                    HostSettings.SirenLeadSeconds + 1d);
                // The queued lap divides the period into whole laps; a 90s period with a 40s lap
                // rounds to 2 laps of 45s, and never fewer than one lap.
                lap = period / Math.Max(1, (int)Math.Round(period / LapSeconds(),
                    MidpointRounding.AwayFromZero));
            }
            float toLapSeconds = lap > 0f ? lap : (float)LapSeconds();
            var next = new BomberFlightPlan
            {
                Seq = _plan.Seq + 1, TStart = legStart, Home = home,
                TargetX = target.x, TargetZ = target.y,
                StartX = from.x, StartZ = from.y, StartDirX = fromDir.x, StartDirZ = fromDir.y,
                FromLapSeconds = fromLapSeconds, ToLapSeconds = toLapSeconds,
                Lap = lap, Period = period,
            };
            // The leg duration takes ground speeds from perimeter over lap time at each end, and
            // is held to at least the minimum leg time below.
            double travel = BuildLeg(next).Duration(_lapPerimeter / fromLapSeconds, _lapPerimeter / toLapSeconds);
            next.TArrive = legStart + Math.Max(MinLegSeconds, travel);

            HostSettings.SetRaidPlan(next.Serialize());
            // Owed marks that the next drop on the destination circle belongs to the queued raid,
            // which holds the host on that circle until the drop is released.
            AirRaidQueue.Owed = queued;
        }

        /// <summary>
        /// The lap length in force for a circle: this host's setting for
        /// the natural circle, the circle's own recorded one otherwise.
        /// </summary>
        private static double CircleLap(BomberCircle circle)
        {
            return circle.Natural ? LapSeconds() : circle.Lap;
        }

        private static double CirclePeriod(BomberCircle circle)
        {
            return circle.Natural ? RaidPeriod() : circle.Period;
        }

        /// <summary>
        /// Puts a raid kit's siren above the water at the target of the
        /// circle it is flying. The home circle leaves the siren where the
        /// prefab put it.
        /// </summary>
        private void PlaceKitSiren()
        {
            if (!_kit || _siren == null || _circle.Home) return;
            var spot = new Vector3(_circle.Target.x, 0f, _circle.Target.y);
            spot.y = WaterManager.GetWaterHeight(spot) + KitSirenHeight;
            _siren.transform.position = spot;
        }

        private const float KitSirenHeight = 12f;

        /// <summary>
        /// Where the plane is on one of its circles at one time on the host's clock:
        /// the plane's ground position, and the direction it is flying, read a
        /// clip step ahead of that position. The clip's own frame is sampled back
        /// afterwards, so nothing downstream sees the lap left in this pose.
        /// </summary>
        private void SampleCircle(BomberCircle circle, double t,
            out Vector2 pos, out Vector2 dir)
        {
            float restoredFrom = _lap.normalizedTime;
            double frac = (t - circle.Epoch) / CircleLap(circle);
            float at = (float)(frac - Math.Floor(frac));
            Vector2 a = XZ(OffsetAt(at));
            // The look-ahead sample wraps past the end of the clip, so the heading stays valid at
            // the end of the lap.
            Vector2 b = XZ(OffsetAt(at + ClipStep > 1f ? at + ClipStep - 1f : at + ClipStep));
            // Sampling moves the plane; the prior time is posed back so the frame's visible pose
            // is unchanged.
            PoseLap(restoredFrom);
            pos = RootXZ(circle) + a;
            // A zero-length step falls back to the head-of-lap heading.
            dir = (b - a).sqrMagnitude > 1e-8f ? (b - a).normalized : _phase0Dir;
        }

        /// <summary>
        /// Counts the raids of the circle being flown: starts the siren one lead ahead
        /// of each drop time and releases the bomb at it. A raid index that is missing or
        /// too far off the clock is recounted from now.
        /// </summary>
        private void TickSchedule(double now)
        {
            _scheduleHalted = false;
            double period = CirclePeriod(_circle);
            double lead = HostSettings.SirenLeadSeconds;
            double untilDrop = DropTime(_nextRaid) - now;
            // The index is recounted when it is unset, when its drop is more than the grace period
            // in the past, or when it sits further ahead than one period plus the lead, as after a
            // clock jump or a circle change.
            if (_nextRaid < 0 || untilDrop < -MissedRaidGraceSeconds || untilDrop > period + lead)
            {
                // Counting from now plus the lead picks the first drop whose siren has not yet had
                // to start, so a resumed schedule never drops without its full warning.
                _nextRaid = FirstRaidIndex(now + lead);
                _sirenStarted = false;
            }
            double dropTime = DropTime(_nextRaid);
            if (!_sirenStarted && now >= dropTime - lead)
            {
                _sirenStarted = true;
                StartSiren();
            }
            if (now >= dropTime)
            {
                // The index advances before the release, so a bomb released here is never released
                // again on the next frame.
                _nextRaid++;
                _sirenStarted = false;
                ReleaseBomb();
            }
        }

        /// <summary>
        /// Parks the scheduler: the siren stops and the next raid is forgotten,
        /// so counting starts fresh when the schedule resumes.
        /// </summary>
        private void HaltSchedule()
        {
            if (_scheduleHalted) return;
            _scheduleHalted = true;
            _nextRaid = -1;
            _sirenStarted = false;
            if (_siren != null && _siren.isPlaying) _siren.Stop();
        }

        /// <summary>
        /// The absolute host time of raid index <paramref name="index"/>: raids leave the circle's epoch
        /// exactly one period apart, so every client computes the same drop times.
        /// </summary>
        private double DropTime(long index)
        {
            // Drop times are derived only from the epoch, the index and the period, never from
            // local frame timing, which is what keeps every client's drops together.
            return _circle.Epoch + index * CirclePeriod(_circle);
        }

        /// <summary>
        /// The first raid index, never below 1, whose drop time is at or after <paramref name="after"/>.
        /// </summary>
        private long FirstRaidIndex(double after)
        {
            // Index 0 is the epoch itself and is never used, so the first drop of a circle is
            // always one full period after its epoch.
            return Math.Max(1, (long)Math.Ceiling((after - _circle.Epoch) / CirclePeriod(_circle)));
        }

        /// <summary>
        /// The drop time of the first raid at or after <paramref name="now"/>.
        /// </summary>
        private double NextDropAfter(double now)
        {
            return DropTime(FirstRaidIndex(now));
        }

        private void StartSiren()
        {
            if (_siren != null && _siren.clip != null)
            {
                _siren.volume = Config.Bomber.SirenVolume.Value;
                _siren.Play();
            }
            Plugin.Log?.LogInfo($"[Bomber] Air raid siren! ABomb drops in {HostSettings.SirenLeadSeconds:F0}s.");
            if (HostSettings.KillGreenery) IslandFoliage.Prepare();
            // The host makes sure the home target has a bomb to blow up before the drop arrives.
            if (IsHost() && _circle.Home) HomeTarget()?.EnsureBombForRaid();
        }

        /// <summary>
        /// Releases the ABomb over the current circle's target: the FatManBomb
        /// on the home circle, otherwise an impact point at the water surface
        /// of the target spot.
        /// </summary>
        private void ReleaseBomb()
        {
            // A previous drop still in progress is returned to the bay first, so only one bomb is
            // ever in flight.
            if (_falling || _holding) ResetBomb();
            DisposeImpactPoint();

            if (IsHost())
            {
                // The raid this drop belongs to, if the queue owed one; 0 for the host's own timetable.
                _raidId = AirRaidQueue.Owed && AirRaidQueue.Active != null ? AirRaidQueue.Active.Id : 0;
                _raidTarget = null;
                AirRaidQueue.Owed = false;
            }

            Vector3 baySpot = _bomb.position;
            Quaternion bayRot = _bomb.rotation;
            Vector3 bayCenter = BombBounds().center;

            if (_circle.Home)
            {
                _fallTarget = HomeTarget();
                MeasureTarget(_fallTarget);
                // The offset is only applied when the target's bounds were measured for this exact
                // target; otherwise the bomb falls straight to the water height.
                if (_fallTarget != null && _fallTarget == _measuredTarget)
                {
                    // Shift the drop so the bomb's centre falls over the target's centre.
                    var b = _targetBounds;
                    baySpot.x += b.center.x - bayCenter.x;
                    baySpot.z += b.center.z - bayCenter.z;
                    _impactY = b.max.y;
                }
                else
                {
                    _impactY = WaterManager.GetWaterHeight(baySpot);
                }
            }
            else
            {
                // Any other circle: fall toward the target coordinate and leave an impact point
                // just below the water surface there.
                Vector2 spot = _circle.Target;
                baySpot.x += spot.x - bayCenter.x;
                baySpot.z += spot.y - bayCenter.z;
                Vector3 targetXZ = new Vector3(spot.x, baySpot.y, spot.y);
                _impactY = WaterManager.GetWaterHeight(targetXZ);

                // The impact point sits half a metre under the water surface at the target.
                var impactPoint = new Vector3(spot.x, _impactY - 0.5f, spot.y);
                _impact = FatManBombTarget.CreateImpactPoint(_impactParent, impactPoint, RaidIsland.Contains(spot));
                _impactDisposeAt = Time.time + ImpactPointTimeoutSeconds;
                _fallTarget = _impact;
            }

            // The activation count at release lets a later change be told apart from earlier
            // activations of the same target.
            _releaseActivationCount = _fallTarget != null ? _fallTarget.ActivationCount : 0;
            _activationSeenAt = -1f;
            // The bomb is reparented to the root with its world pose kept, so it stops following
            // the plane's animation.
            _bomb.SetParent(transform, true);
            _bomb.SetPositionAndRotation(baySpot, bayRot);
            SetBombVisible(true);

            _rig = _bomb.GetComponent<Rigidbody>();
            if (_rig == null) _rig = _bomb.gameObject.AddComponent<Rigidbody>();
            _rig.isKinematic = false;
            _rig.useGravity = true;
            _rig.interpolation = RigidbodyInterpolation.Interpolate;
            _rig.linearDamping = 0f;
            _rig.angularDamping = 0f;
            _rig.linearVelocity = Vector3.zero;
            _rig.angularVelocity = Vector3.zero;

            Vector3 noseOut = bayRot * Vector3.left; // the model's nose
            _fallStartRot = bayRot;
            // The model's nose is its local left; this rotation turns it to point straight down
            // while keeping the rest of the pose.
            _noseDownRot = Quaternion.FromToRotation(noseOut, Vector3.down) * bayRot;
            _fallStartTime = Time.time;
            _falling = true;
            Plugin.Log?.LogInfo($"[Bomber] ABomb released at {baySpot} (impact at y={_impactY:F1}).");
        }

        private void FixedUpdate()
        {
            if (!_falling || _rig == null) return;
            // Set the rigidbody's rotation here, not the transform's, so interpolation
            // doesn't overwrite it.
            float t = Mathf.Clamp01((Time.time - _fallStartTime) / NoseDownSeconds);
            _rig.MoveRotation(Quaternion.Slerp(
                _fallStartRot, _noseDownRot, Mathf.SmoothStep(0f, 1f, t)));
        }

        /// <summary>
        /// An impact - any part of the bomb reaching the impact height - hands
        /// off to the detonation; a bomb that fell far past it is returned to
        /// the bay.
        /// </summary>
        private void TickFall()
        {
            // Bounds of all renderers are used, so the bomb's lowest part triggers the impact.
            if (BombBounds().min.y <= _impactY)
            {
                OnImpact();
            }
            else if (_bomb.position.y < _impactY - FallGiveUpDepth)
            {
                // Missed entirely: nothing to blow up.
                ResetBomb();
            }
        }

        private void OnImpact()
        {
            if (IsHost())
            {
                string on = _circle.Home ? "the FatManBomb" : "the water";
                // Only the host detonates; clients just stop the fall and hold the bomb.
                if (_fallTarget != null && _fallTarget.TryDetonate(null))
                {
                    Plugin.Log?.LogInfo($"[Bomber] ABomb hit {on}; detonating.");
                    _raidTarget = _fallTarget;
                    // The raid is given a deadline in case the target never reports detonation.
                    _raidDeadline = Time.time + ImpactPointTimeoutSeconds;
                }
                else
                {
                    Plugin.Log?.LogWarning($"[Bomber] ABomb hit {on} but there was nothing armed to detonate.");
                }
            }

            _falling = false;
            if (_rig != null)
            {
                _rig.linearVelocity = Vector3.zero;
                _rig.angularVelocity = Vector3.zero;
                _rig.isKinematic = true;
                _rig.useGravity = false;
            }

            _holding = true;
            _holdDeadline = Time.time + MaxImpactHoldSeconds;
            // The hold is checked at once so an activation already seen can end it on this frame.
            TickHold();
        }

        private void TickHold()
        {
            // Held for half the flash after the target's activation is seen; without a seen
            // activation, until the hold deadline.
            float activationHold = Config.FatManBomb.FlashDurationSeconds.Value * 0.5f;
            bool done = _activationSeenAt >= 0f
                ? Time.time >= _activationSeenAt + activationHold
                : Time.time >= _holdDeadline;
            if (done) ResetBomb();
        }

        /// <summary>Returns the ABomb to the bay.</summary>
        private void ResetBomb()
        {
            _falling = false;
            _holding = false;
            _activationSeenAt = -1f;

            if (_rig != null)
            {
                _rig.linearVelocity = Vector3.zero;
                _rig.angularVelocity = Vector3.zero;
                _rig.isKinematic = true;
                _rig.useGravity = false;
                _rig.interpolation = RigidbodyInterpolation.None;
            }

            SetBombVisible(false);
            // Renderers are hidden across the reparent and reset, so the bomb is never drawn at an
            // in-between pose.
            _bomb.SetParent(_plane, false);
            _bomb.localPosition = _bayLocalPos;
            _bomb.localRotation = _bayLocalRot;
            _bomb.localScale = _bayLocalScale;
            SetBombVisible(true);
        }

        /// <summary>
        /// Disposes of the impact point once it has detonated or timed out.
        /// </summary>
        private void TickImpactPoint()
        {
            if (_impact == null) return;
            if (_impact.Detonated || Time.time >= _impactDisposeAt) DisposeImpactPoint();
        }

        private void DisposeImpactPoint()
        {
            if (_impact != null) _impact.DisposeImpactPoint();
            _impact = null;
        }

        private void SetBombVisible(bool visible)
        {
            foreach (var r in _bombRenderers)
                if (r != null) r.enabled = visible;
        }

        /// <summary>World bounds of the ABomb's renderers - so any part of the
        /// bomb reaching the impact height is caught, not just the root's pivot.</summary>
        private Bounds BombBounds()
        {
            Encapsulate(_bombRenderers, _bomb.position, out Bounds b);
            return b;
        }

        private static bool TryGetBounds(Transform root, out Bounds bounds)
        {
            return Encapsulate(root.GetComponentsInChildren<Renderer>(true), root.position, out bounds);
        }

        private static bool Encapsulate(Renderer[] renderers, Vector3 fallback, out Bounds bounds)
        {
            bounds = new Bounds(fallback, Vector3.zero);
            bool found = false;
            foreach (var r in renderers)
            {
                // Renderers with zero-size bounds are skipped, so they don't stretch the box
                // toward the origin.
                if (r == null || r.bounds.size == Vector3.zero) continue;
                if (!found)
                {
                    bounds = r.bounds;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(r.bounds);
                }
            }
            return found;
        }

        private void MeasureTarget(FatManBombTarget target)
        {
            // Bounds are measured only once per target; a target with no usable renderers keeps
            // the previous measurement.
            if (target == null || target == _measuredTarget) return;
            if (!TryGetBounds(target.transform, out Bounds b)) return;
            _measuredTarget = target;
            _targetBounds = b;
        }

        /// <summary>
        /// The FatManBomb target of the home circle, looked up again if it is gone.
        /// </summary>
        private FatManBombTarget HomeTarget()
        {
            if (_homeTarget == null) _homeTarget = FindHomeTarget();
            return _homeTarget;
        }

        /// <summary>
        /// The active FatManBomb target horizontally nearest the home circle's
        /// anchor, impact points excluded.
        /// </summary>
        private FatManBombTarget FindHomeTarget()
        {
            FatManBombTarget found = null;
            float best = float.MaxValue;
            Vector3 anchor = HomeAnchor();
            foreach (var target in UnityEngine.Object.FindObjectsByType<FatManBombTarget>(FindObjectsInactive.Exclude))
            {
                // Impact points are never the home target.
                if (target.IsImpactPoint) continue;
                var d = target.transform.position - anchor;
                d.y = 0f;
                if (d.sqrMagnitude < best)
                {
                    best = d.sqrMagnitude;
                    found = target;
                }
            }
            return found;
        }

        private const float MaxTurnDegreesPerSecond = 35f;

        private BomberFade _fade;
        private bool _tracked;
        private bool _ghost;
        private bool _hidden;
        private Vector3 _lastPos, _vel, _ghostPos, _ghostVel;
        private Quaternion _lastRot, _ghostRot;
        private float _smoothFor;
        private const float SettleSeconds = 5f;
        private const float ManeuverFadeSeconds = 2f;

        /// <summary>
        /// Fades the plane out when it jumps or turns sharply, carrying a ghost of it along its
        /// last straight heading meanwhile, and back in once its motion has agreed with a
        /// straight line for a few seconds.
        /// </summary>
        private void HideManeuvers()
        {
            float delta = Time.deltaTime;
            if (_fade == null || delta <= 0f) return;
            _plane.GetPositionAndRotation(out Vector3 pos, out Quaternion rot);
            bool agreed = !_tracked
                || Vector3.Distance(pos, _lastPos + _vel * delta) < JumpMeters
                && Quaternion.Angle(_lastRot, rot) < MaxTurnDegreesPerSecond * delta;
            _smoothFor = agreed ? _smoothFor + delta : 0f;

            // A fade starts only from a visible, not already fading plane, so repeated jumps don't
            // restart it.
            if (!agreed && !_ghost && !_hidden && _fade.Alpha > 0f)
            {
                _ghost = true;
                _ghostPos = _lastPos;
                _ghostRot = _lastRot;
                _ghostVel = _vel;
                _fade.FadeOut(ManeuverFadeSeconds, () => { _ghost = false; _hidden = true; });
            }
            else if (_hidden && _smoothFor >= SettleSeconds)
            {
                _hidden = false;
                _fade.FadeIn(ManeuverFadeSeconds, 0f);
            }

            // The velocity only follows motion that agreed with the straight line, so the ghost
            // carries on along the last real heading.
            if (agreed && _tracked)
            {
                _vel = (pos - _lastPos) / delta;
            }
            _lastPos = pos;
            _lastRot = rot;
            _tracked = true;

            if (!_ghost) return;
            _ghostPos += _ghostVel * delta;
            // While fading out, the plane is drawn at the ghost pose carried along the last agreed
            // velocity.
            _plane.SetPositionAndRotation(_ghostPos, _ghostRot);
        }

        /// <summary>
        /// Hides maneuvers after the frame's animation, then shows the bomb timer to a player
        /// in range: the en-route text while the bomber flies out to a raid, otherwise the
        /// countdown to the next drop, and the incoming call while a bomb is falling or held.
        /// </summary>
        private void LateUpdate()
        {
            if (_bomb != null && _shownEnabled == 1) HideManeuvers();

            if (_bomb == null || _shownEnabled != 1 || !InHudZone())
            {
                _hud?.FadeOut();
                return;
            }

            double now = NetTime();
            // A falling or held bomb counts as not in transit, so its incoming call is still
            // shown.
            bool inTransit = !_plan.IsBaked && now < _plan.TArrive && !_falling && !_holding;
            bool enRoute = inTransit && !_plan.Home && !_plan.Done;
            if (!enRoute)
            {
                // A return leg or an uncounted schedule has no countdown to show, so the timer
                // fades.
                if (inTransit || _nextRaid < 0)
                {
                    _hud?.FadeOut();
                    return;
                }
            }

            _hud ??= new BombTimerHud();
            if (enRoute)
            {
                _hud.Show(HudEnRouteText, 0f, 1f);
                return;
            }

            double lead = HostSettings.SirenLeadSeconds;
            double until = Math.Max(0, DropTime(_nextRaid) - now);

            // The warning climbs over the final second before the drop.
            float warn = lead > 0 ? Mathf.Clamp01((float)(1 - until)) : 0f;

            // While the bomb is falling or being held: the full call.
            bool ignited = _falling || _holding;
            if (ignited) warn = 1f;
            float overshoot = Mathf.Lerp(1f, HudWarnScale, Mathf.SmoothStep(0f, 1f, warn));
            string text;
            if (ignited)
                text = HudIncomingText;
            else
            {
                // Seconds are rounded up so the display reads 0:00 only at the drop itself.
                int whole = (int)Math.Ceiling(until);
                if (whole != _hudSeconds || _hudText == null) // only build a new string when the second changes
                {
                    _hudSeconds = whole;
                    _hudText = $"Next bomb  {whole / 60}:{whole % 60:00}";
                }
                text = _hudText;
            }
            _hud.Show(text, warn, overshoot);
        }

        /// <summary>
        /// Whether the local player is near the home circle's anchor or the current plan's
        /// target; without a known position, everywhere but on a raid kit.
        /// </summary>
        private bool InHudZone()
        {
            // Without a local position everyone sees the timer, except near a raid kit.
            if (!SceneUtil.TryGetLocalPosition(out Vector3 pos)) return !_kit;
            if (WithinHudZone(HomeAnchor(), pos)) return true;
            BomberCircle circle = _plan.Destination;
            if (circle.Home) return false;
            return WithinHudZone(new Vector3(circle.Target.x, 0f, circle.Target.y), pos);
        }

        private static bool WithinHudZone(Vector3 centre, Vector3 pos)
        {
            Vector3 d = pos - centre;
            d.y = 0f;
            return d.sqrMagnitude <= HudZoneRadius * HudZoneRadius;
        }

        private void OnDisable()
        {
            _hud?.Hide();
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            _hud?.Dispose();
            _hud = null;
        }

        private static bool IsHost()
        {
            return Server.Instance != null && Server.Instance.IsServerInitialized;
        }

        private static double LapSeconds()
        {
            return Math.Max(1d, HostSettings.LapSeconds);
        }

        /// <summary>The raid interval, at least one second past the siren's lead, rounded up to whole laps.</summary>
        private static double RaidPeriod()
        {
            double lap = LapSeconds();
            // The interval never falls below the siren lead plus one second, so the siren for one
            // raid cannot start before the previous drop.
            double interval = Math.Max(HostSettings.RaidIntervalSeconds, HostSettings.SirenLeadSeconds + 1d);
            // The interval is rounded up to whole laps so every drop lands at the same point of
            // the lap; with a 60s lap and a 90s interval the period is 120s, and an interval under
            // one lap still gives one full lap.
            return Math.Max(1d, Math.Ceiling(interval / lap)) * lap;
        }

        /// <summary>The network clock shared with the host; local time until the tick clock runs.</summary>
        internal static double NetTime()
        {
            TimeManager timeManager = InstanceFinder.TimeManager;
            if (timeManager == null || timeManager.Tick == 0u) return Time.timeAsDouble;
            // Tick count plus the fraction into the current tick, times the tick length, gives a
            // continuous host-shared time; before the first tick, local time stands in so the
            // schedule still advances.
            return (timeManager.Tick + timeManager.GetTickPercentAsDouble()) * timeManager.TickDelta;
        }

        #endregion
    }
}
