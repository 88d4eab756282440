using System.Collections.Generic;
using LabFusion.Network;
using LabFusion.Player;
using MelonLoader;
using UnityEngine;
using UnityEngine.Audio;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Audio;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Utilities;
using Il2CppSLZ.Marrow.Input;
using Il2CppSLZ.Marrow.VFX;
using Il2CppUltEvents;
using Il2CppSLZ.Marrow.Behaviours;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using HarmonyLib;
using BoneLib;
using Object = UnityEngine.Object;

namespace StationShip;

internal sealed partial class Station : INetThing {
	private void PodEnter(PodPhase ph, float at) {
		if (_podPhase == ph) {
			// Same phase shared again: only resync its start if it drifted more than 0.25 s, so
			// regular shares don't jerk the pose.
			if (Mathf.Abs(_podAt - at) > 0.25f) _podAt = at;
			return;
		}
		var was = _podPhase;
		// Each phase change logs that phase's lock stats and starts them again from zero.
		if (_pinOn && _pinPhaseSteps > 0) {
			var frame = _podStrapped ? _podStrapped.transform : _pod.Pod;
			var avg = frame.InverseTransformDirection(_pinSum / _pinPhaseSteps) * 100f;
			MelonLogger.Msg($"[StationShip] escape pod: rider lock during {was}: {_pinPhaseSteps} steps, most put back {_pinPhaseWorst * 100:F1} cm, on average off the anchor fwd {avg.z:+0.00;-0.00} up {avg.y:+0.00;-0.00} side {avg.x:+0.00;-0.00} cm");
		}
		_pinPhaseWorst = 0f;
		_pinPhaseSteps = 0;
		_pinSum = Vector3.zero;
		if (_podStrapped) PodIgnoreRefresh("phase " + ph);
		_podPhase = ph;
		_podAt = at;
		// Cross() compares against the last pose time: start just under the current one so no mark fires at the hand-over.
		_podPrevT = Time.time - at - 1e-4f;
		_podLate = false;
		// Only a fresh landing (under 2 s old) thuds, so a late joiner backdated past it hears
		// nothing.
		if (ph == PodPhase.Landed && was == PodPhase.Away && Time.time - at < 2f) Sound(_pod.Thud);
		if (ph == PodPhase.Redock) {
			// Back from the return flight: the belts stay on until the hatch opens at the dock; otherwise they come off now.
			if (was == PodPhase.Return) _podFromReturn = true;
			else PodUnstrap();
		}
		// A new seal starts a fresh trip: clear the return flag.
		if (ph == PodPhase.Sealing) _podFromReturn = false;
		// A seal or a takeoff with the rider aboard: move him from a chair belt to a pod belt.
		if ((ph == PodPhase.Sealing || ph == PodPhase.Return) && MeInPod()) { if (_strapped) Unstrap(); PodStrap(null); }
		ArkBus.Line($"escape pod {was} -> {ph}");
	}


	// Share the pod's phase, age and path with the lobby: the outward path, the landing spot or the way back.
	private void PodShare(bool now = false) {
		if (_pod == null || !ArkNet.InLobby || !Boss || Uid == 0) return;
		if (!now && Time.time < _podNextShare) return;
		bool fly = _podPhase == PodPhase.Sealing || _podPhase == PodPhase.Away || _podPhase == PodPhase.Redock || _podPhase == PodPhase.Return;
		// Shares every 2 s in flight and every 6 s otherwise; now=true sends at once.
		_podNextShare = Time.time + (fly ? 2f : 6f);
		float age = ArkBus.NetNow - PodT;
		var nums = new List<float> { age };
		if (_podPhase == PodPhase.Away && _podPath != null) {
			var p = _podPath.Start;
			var v = _podPath.Velocity;
			var o = _podPath.Out;
			// Layouts: Away sends 11 numbers (age, start xyz, yaw, velocity xyz, out x and z,
			// ground), Landed 5 and Return 6. PodIn checks these lengths.
			nums.AddRange(new float[] { p.x, p.y, p.z, _podPath.Yaw, v.x, v.y, v.z, o.x, o.z, _podPath.Ground });
		}
		else if (_podPhase == PodPhase.Landed) nums.AddRange(new float[] { _podLandPos.x, _podLandPos.y, _podLandPos.z, _podLandYaw });
		else if (_podPhase == PodPhase.Return && _podReturn != null) nums.AddRange(new float[] { _podReturn.Start.x, _podReturn.Start.y, _podReturn.Start.z, _podReturn.Yaw, _podReturn.Fly });
		ArkNet.SendWire(new ArkWire { Kind = ArkKind.Event, Uid = Uid, Index = (int)PodNet.Phase, Flags = (uint)_podPhase | (_podHatchOpen ? 16u : 0u), Nums = nums.ToArray() }, now);
	}

	// A late joiner's snapshot: the flight path and age, where it landed, or the way back.
	private void PodIn(ArkWire w) {
		if (_pod == null || w.Nums == null || w.Nums.Length < 1) return;
		// Phase in the low four bits, clamped to 0..5; bit 16 is the hatch. This mirrors the
		// packing in PodShare.
		var ph = (PodPhase)Mathf.Clamp((int)w.Flags & 15, 0, 5);
		_podHatchOpen = (w.Flags & 16) != 0;
		var nums = w.Nums;
		if (ph == PodPhase.Away && nums.Length >= 11) {
			var s = new Vector3(nums[1], nums[2], nums[3]);
			// Build the path from the shared start: a repeat (every few seconds) keeps the one the ride's already on.
			if (_podPath == null || (_podPath.Start - s).sqrMagnitude > 0.01f || Mathf.Abs(_podPath.Ground - nums[10]) > 0.01f)
				_podPath = new PodPath(s, nums[4], new Vector3(nums[5], nums[6], nums[7]), new Vector3(nums[8], 0f, nums[9]), nums[10]);
			// The yaw is taken from every snapshot, even when the current path is kept.
			_podYaw = nums[4];
		}
		if (ph == PodPhase.Landed && nums.Length >= 5) { _podLandPos = new Vector3(nums[1], nums[2], nums[3]); _podLandYaw = nums[4]; }
		if (ph == PodPhase.Return && nums.Length >= 6) {
			var start = new Vector3(nums[1], nums[2], nums[3]);
			if (_podReturn == null || (_podReturn.Start - start).sqrMagnitude > 0.01f || Mathf.Abs(_podReturn.Fly - nums[5]) > 0.01f)
				_podReturn = new ReturnPath(start, nums[4], nums[5]);
		}
		float age = ArkBus.Core.HostNow() - nums[0];
		// Backdate the phase by the age the host sent, never into the future.
		PodEnter(ph, Time.time - Mathf.Max(0f, age));
	}

	// Each frame: move the body to the pose, swing the hatch, size the tunnel and the chute.
	// Kinematic Rigidbody, so the player treads on it; it's swept along unless snapped or too far off.
	private void PodPose(float dt, bool snap = false) {
		if (_pod == null) return;
		float t = PodT;
		Vector3 want; Quaternion ori; float chute = 0f;
		Vector3 dock = _pod.Dock.position;
		Quaternion dockRot = _pod.Dock.rotation;
		// While the ship moves, lead the dock pose by one step of the hull's motion.
		if (Moving || _run != Run.None) {
			dock += Hull.GetPointVelocity(dock) * dt;
			Vector3 turn = Hull.angularVelocity * (Mathf.Rad2Deg * dt);
			if (turn.sqrMagnitude > 1e-6f) dockRot = Quaternion.Euler(turn) * dockRot;
		}
		switch (_podPhase) {
			case PodPhase.Away:
				if (_podPath == null) { want = dock; ori = dockRot; }
				else {
					want = _podPath.At(t, out chute);
					ori = Quaternion.Euler(0f, _podYaw, 0f);
				}
				break;
			case PodPhase.Landed:
				want = _podLandPos; ori = Quaternion.Euler(0f, _podLandYaw, 0f); chute = Mathf.Clamp01(1f - t / 2.5f);
				break;
			case PodPhase.Return:
				if (_podReturn == null) { want = dock; ori = dockRot; }
				else {
					float yaw;
					bool soon;
					want = _podReturn.At(t, dock, dockRot.eulerAngles.y, HullT.TransformDirection(Vector3.left), out yaw, out soon);
					// Once the flight time after the hatch is over, it takes the dock's full
					// rotation.
					ori = t >= PodHatchSecs + _podReturn.Fly ? dockRot : Quaternion.Euler(0f, yaw, 0f);
				}
				break;
			default: want = dock; ori = dockRot; break;
		}
		var body = _pod.Body;
		var prev = body.position;
		// Beyond 30 m the body jumps instead of being swept.
		bool teleport = snap || (body.position - want).sqrMagnitude > 30f * 30f;
		if (teleport) { body.position = want; body.rotation = ori; _pod.Pod.SetPositionAndRotation(want, ori); }
		else { body.MovePosition(want); body.MoveRotation(ori); }
		PodPinParts();
		// The lock gets the body position before this step. On a teleport it gets the target and
		// zero velocity instead. The dt floor of 1e-4 s keeps the velocity finite.
		try { PodPin(teleport ? want : prev, teleport ? Vector3.zero : (want - prev) / Mathf.Max(dt, 1e-4f), body.rotation); }
		catch (System.Exception e) { _pinOn = false; if (_podErrors++ < 3) MelonLogger.Warning("[StationShip] pod rider lock: " + e.Message); }
		// Hatch: slides 0.1 m out, then swings round by up to 52 degrees.
		float target = _podHatchOpen ? 1f : 0f;
		float before = _podHatch;
		// One full open or close takes PodHatchSecs.
		_podHatch = Mathf.MoveTowards(_podHatch, target, dt / PodHatchSecs);
		bool moving = _podHatch != before;
		if (moving && !_podHatchMoving) Sound(_pod.HatchMove);
		_podHatchMoving = moving;
		float s = Mathf.SmoothStep(0f, 1f, _podHatch);
		// The first fifth of the eased travel is the slide and the swing comes after it. Example:
		// s = 0.1 gives c = 0.5, so 5 cm out and no swing.
		float c = Mathf.Clamp01(s / 0.2f);
		float ang = 52f * Mathf.Clamp01((s - 0.2f) / 0.8f) * Mathf.Deg2Rad;
		_pod.Hatch.localPosition = new Vector3(-0.1f * c * Mathf.Cos(ang), 0f, 0.1f * c * Mathf.Sin(ang));
		_pod.Hatch.localRotation = Quaternion.Euler(0f, ang * Mathf.Rad2Deg, 0f);
		// Tunnel: full while docked, pulled in once the seal is done, run out again on redock.
		float tunnel = _podPhase == PodPhase.Docked ? 1f
			: _podPhase == PodPhase.Sealing ? 1f - Mathf.Clamp01((t - 2.6f) / 2.4f)
			: _podPhase == PodPhase.Redock ? Mathf.Clamp01(t / 2.4f) : 0f;
		_podTunnel = tunnel;
		// The tunnel never shrinks below 0.08 of its length on x.
		_pod.Tunnel.localScale = new Vector3(Mathf.Lerp(0.08f, 1f, Mathf.SmoothStep(0f, 1f, tunnel)), 1f, 1f);
		// The collar at the hatch only shows while the tunnel does.
		bool inHull = tunnel > 0.06f;
		if (_pod.Collar && _pod.Collar.gameObject.activeSelf != inHull) _pod.Collar.gameObject.SetActive(inHull);
		bool chutes = chute > 0.001f;
		if (_pod.Chute.gameObject.activeSelf != chutes)
			_pod.Chute.gameObject.SetActive(chutes);
		if (chutes) {
			// The flying chute overshoots to 1.08. It reaches that at chute ≈ 0.87 (1 / 1.15).
			float cs = _podPhase == PodPhase.Landed ? 1f : Mathf.Min(1.08f, Mathf.SmoothStep(0f, 1.08f, chute * 1.15f));
			_pod.Chute.localScale = _podPhase == PodPhase.Landed
				// Landed: the chute sags and spreads as it settles.
				? new Vector3(_pod.ChuteScale.x * (1f + (1f - chute) * 0.3f), _pod.ChuteScale.y * Mathf.Max(0.05f, chute), _pod.ChuteScale.z * (1f + (1f - chute) * 0.3f))
				: _pod.ChuteScale * Mathf.Max(0.02f, cs);
		}
	}

	// Caps and keys are held kinematic on the pod (contacts off) while it moves or the fingertips are known; otherwise they're free on their springs.
	// Covers stay free while a hand rests on them. Returns whether the parts are held.
	private bool PodHoldStep(bool flying) {
		bool any = flying || _podPhase == PodPhase.Redock || (_podPhase == PodPhase.Landed && PodT < 2f)
			|| (_podPhase == PodPhase.Docked && (_frozen || _jammed || _run != Run.None || Moving || _podFromReturn));
		// The single | evaluates both sides.
		bool held = Fingertip.Known | any;
		if (held != _podCapsHeld) {
			_podCapsHeld = held;
			foreach (var c in _pod.Contacts) if (c) c.enabled = !held;
			string msg = !held
				? "[StationShip] escape pod: caps free on their springs, contacts on (this avatar has no finger bones and the pod is still)"
				: $"[StationShip] escape pod: {_pod.Held.Length} caps/keys fixed to the pod, {_pod.Contacts.Length} contacts off, fingertip presses only ({(any ? "it moves" : "fingertips known")})";
			MelonLogger.Msg(msg);
		}
		foreach (var h in _pod.Held) {
			if (!h.B) continue;
			// A cover is held only while the pod moves and no hand is at it; fingertips don't
			// matter.
			bool on = h.Cover ? any && !PodCoverTouched(h) : held;
			if (on != h.On) PodHold(h, on);
		}
		return held;
	}

	private void PodHold(HeldPart h, bool on) {
		var b = h.B;
		try {
			if (on) {
				// Clear the motion before it turns kinematic.
				if (!b.isKinematic) { b.velocity = Vector3.zero; b.angularVelocity = Vector3.zero; }
				// A cover is held at whatever angle it has now.
				if (h.Cover) h.Lr = h.T.localRotation;
				b.interpolation = RigidbodyInterpolation.None;
				b.isKinematic = true;
				h.T.localPosition = h.Lp;
				h.T.localRotation = h.Lr;
			} else {
				// Back to the rest spot first, so the spring starts from there.
				h.T.localPosition = h.Lp;
				b.isKinematic = false;
				b.interpolation = h.Was;
				b.velocity = Vector3.zero;
				b.angularVelocity = Vector3.zero;
				b.WakeUp();
			}
			h.On = on;
		} catch (System.Exception e) { h.On = on; if (_podErrors++ < 3) MelonLogger.Warning("[StationShip] pod part hold: " + e.Message); }
	}

	// A fingertip within 8 cm of the lid, or a hand within 10 cm of it.
	private bool PodCoverTouched(HeldPart h) {
		// The cover's lid is its 'Lid' child when it has one (cached).
		if (!h.Lid) h.Lid = h.T.Find("Lid") ?? h.T;
		var c = h.Lid.position;
		if (Fingertip.Tips(out var a, out var b) && ((a - c).sqrMagnitude < 0.08f * 0.08f || (b - c).sqrMagnitude < 0.08f * 0.08f)) return true;
		foreach (var hand in new[] { BoneLib.Player.LeftHand, BoneLib.Player.RightHand }) {
			if (hand && (hand.transform.position - c).sqrMagnitude < 0.1f * 0.1f) return true;
		}
		return false;
	}

	private void PodPinParts() {
		foreach (var h in _pod.Held) {
			if (!h.On || !h.T) continue;
			var lp = h.Lp;
			// A held button's own travel when fired: 1 cm in and back out over 0.18 s (not for covers).
			if (!h.Cover) {
				float fa = ButtonGate.FiredAgo(h.T);
				// A sine hump: 1 cm in at 0.09 s, back to zero at 0 and 0.18 s.
				if (fa < 0.18f) lp += Vector3.forward * (0.01f * Mathf.Sin(fa / 0.18f * Mathf.PI));
			}
			if (h.T.localPosition != lp) h.T.localPosition = lp;
			if (h.T.localRotation != h.Lr) h.T.localRotation = h.Lr;
		}
	}

	// Ride follow: the rider is put back onto his seat spot in the pod every fixed step, and his bodies take on the pod's velocity.
	private void PodPin(Vector3 podNow, Vector3 podVel, Quaternion podRot) {
		RigManager rm = BoneLib.Player.RigManager;
		if (!rm || !rm.physicsRig || !PodPinPhase() || !(_podStrapped || MeInPod()) || Time.time < _pinFrom) {
			if (_pinOn) { _pinOn = false; MelonLogger.Msg($"[StationShip] escape pod: rider lock off after {_pinSteps} steps, most it had to put back {_pinWorst * 100:F1} cm"); }
			return;
		}
		var pelvis = rm.physicsRig.torso ? rm.physicsRig.torso.rbPelvis : null;
		if (!pelvis) return;
		if (!_pinOn) {
			_pinOn = true; _pinSteps = 0; _pinWorst = 0f;
			// Anchor = where the rider sits now, in pod space.
			_pinLocal = Quaternion.Inverse(podRot) * (pelvis.position - podNow);
			_pinHave = true;
			_pinHeadLocal = BoneLib.Player.Head ? Quaternion.Inverse(podRot) * (BoneLib.Player.Head.position - podNow) : Vector3.zero;
			_pinBodies = rm.physicsRig.GetComponentsInChildren<Rigidbody>(false);
			_pinLogUntil = 0;
			_pinSum = Vector3.zero;
			MelonLogger.Msg($"[StationShip] escape pod: rider lock on ({(_podStrapped ? "belted in " + _podStrapped.transform.parent.name : "standing")}), {_pinBodies.Length} bodies held with the pod, anchored where you sit now (no jump)");
			PodIgnoreRefresh("rider lock on");
		}
		_pinSteps++; _pinPhaseSteps++;
		Vector3 d = podNow + podRot * _pinLocal - pelvis.position;
		PodSeatLog(d, podNow, podRot);
		// Corrections under 1 mm are skipped.
		if (d.sqrMagnitude > 1e-6f) {
			float dist = d.magnitude;
			_pinWorst = Mathf.Max(_pinWorst, dist); _pinPhaseWorst = Mathf.Max(_pinPhaseWorst, dist);
			// Warns only above 5 cm, at most once a second.
			if (dist > 0.05f && Time.time >= _pinNextWarn) {
				_pinNextWarn = Time.time + 1f;
				MelonLogger.Msg($"[StationShip] escape pod: something pushed you {dist * 100:F0} cm off your seat spot ({_podPhase} at {PodT:F1} s): put back");
			}
			var off = SimpleTransform.Create(d, Quaternion.identity);
			// The physics rig and every remap rig get the same offset, so they stay lined up with
			// each other.
			rm.physicsRig.Teleport(off, false);
			foreach (var rem in rm.remapRigs) if (rem) rem.Teleport(off, false);
		}
		// Carry the bodies along with the pod's velocity.
		Vector3 dv = podVel - pelvis.velocity;
		foreach (var rb in _pinBodies) {
			if (rb && !rb.isKinematic) rb.velocity += dv;
		}
	}

	// Sums the seat corrections and logs them while sealing and early in the flights out and back.
	private void PodSeatLog(Vector3 d, Vector3 podNow, Quaternion podRot) {
		var off = -d;
		_pinSum += off;
		float t = PodT;
		bool log = _podPhase == PodPhase.Sealing || (_podPhase == PodPhase.Away && t < 4f) || (_podPhase == PodPhase.Return && t < 3f);
		if (!log) return;
		var tip = _podStrapped ? _podStrapped.transform : _pod.Pod;
		var o = tip.InverseTransformDirection(off) * 100f;
		var head = BoneLib.Player.Head
			? tip.InverseTransformDirection(podRot * (Quaternion.Inverse(podRot) * (BoneLib.Player.Head.position - podNow) - _pinHeadLocal)) * 100f
			: Vector3.zero;
		_pinLogged++;
		MelonLogger.Msg($"[StationShip] SEAT LOCK {_podPhase} {t:F3} s: pelvis {off.magnitude * 100f:F2} cm off the seat anchor (fwd {o.z:+0.00;-0.00} up {o.y:+0.00;-0.00} side {o.x:+0.00;-0.00}), head {head.magnitude:F1} cm from its start (fwd {head.z:+0.0;-0.0}, incl. your own head moves)");
	}

	// Phases in which the rider is locked to the pod.
	private bool PodPinPhase() {
		switch (_podPhase) {
			case PodPhase.Sealing: return true;
			case PodPhase.Away:
			case PodPhase.Return: return true;
			// Held until the hatch is fully open.
			case PodPhase.Landed: return _podHatch < 0.99f;
			case PodPhase.Redock: return _podFromReturn;
			case PodPhase.Docked: return _podFromReturn && _podHatch < 0.99f;
			default: return false;
		}
	}

	private void PodStep() {
		if (_pod == null) return;
		if (Boss) PodButtons();
		PodRun();
		PodShare();
		float t = PodT;
		float prev = _podPrevT;
		// Fires once, in the frame where t passes the mark. It stays silent if the pass is more
		// than 1 s late, as after a backdated late-join snapshot.
		bool Cross(float mark) => prev < mark && t >= mark && t - mark < 1f;
		_podPrevT = t;
		switch (_podPhase) {
			case PodPhase.Sealing:
				if (Cross(2.4f)) Sound(_pod.Hiss);
				if (Cross(2.6f)) Sound(_pod.TunnelMove);
				if (Cross(5.2f)) Sound(_pod.Clamps);
				break;
			case PodPhase.Away:
				if (_podPath != null && _podPath.ChuteAt > 0f && Cross(_podPath.ChuteAt)) Sound(_pod.Pop);
				break;
			case PodPhase.Return:
				if (Cross(1.2f)) Sound(_pod.Hiss);
				break;
			case PodPhase.Redock:
				if (Cross(0.05f)) Sound(_pod.TunnelMove);
				if (Cross(2.6f)) Sound(_pod.Clamps);
				break;
		}
		// Landed with the hatch open: the belts come off.
		if (_podStrapped && _podPhase == PodPhase.Landed && _podHatch >= 0.99f) PodUnstrap();
		// Docked again after the way back, hatch open: free the rider unless seatbelts hold him.
		if (_podPhase == PodPhase.Docked && _podFromReturn && _podHatch >= 0.99f) {
			_podFromReturn = false;
			// Stays belted if the seatbelts setting holds him or he boarded.
			if (_podStrapped && (!_belts || _beltFree) && !_podBoarded) PodUnstrap();
		}
		bool burn = (_podPhase == PodPhase.Away && PodPath.Burning(t))
			|| (_podPhase == PodPhase.Return && _podReturn != null && t >= PodHatchSecs && t < PodHatchSecs + _podReturn.Fly + 2.975f);
		if (_pod.Flames && _pod.Flames.activeSelf != burn) _pod.Flames.SetActive(burn);
		if (_pod.Thrust && _pod.Thrust.activeSelf != burn) _pod.Thrust.SetActive(burn);
		if (burn && MeInPod() && Time.time >= _podNextBelt) ImpactShake.Pulse(_pod.Pod.position);
		bool flying = PodFlying;
		// Retry the pod belt once a second while flying.
		if (flying && !_podStrapped && Time.time >= _podNextBelt) {
			_podNextBelt = Time.time + 1f;
			if (MeInPod()) PodStrap(null);
		}
		// The belted rig is no longer ours (avatar swap): drop the belt.
		if (_podStrapped && BoneLib.Player.RigManager && _podStrapped.rigManager != BoneLib.Player.RigManager) {
			// An avatar swap only drops the belt in flight or with seatbelts on.
			if (flying || _belts) { _podStrapped = null; PodUnIgnore(); }
		}
		if (_podPhase == PodPhase.Docked && _belts && !_beltFree && !_podStrapped && !_strapped && Time.time >= _podNextBelt) {
			_podNextBelt = Time.time + 1f;
			var rm = BoneLib.Player.RigManager;
			if (rm && rm.physicsRig) {
				if (MeInPod() || (_podTunnel > 0.9f && MeInTunnel())) {
					MelonLogger.Msg("[StationShip] SEATBELTS: you're in the escape pod or its tunnel: belting you into a pod seat");
					// If no pod seat takes him, belt him into a chair.
					if (!PodStrap(null)) Strap(rm, null);
				}
			}
		}
		PodHoldStep(flying);
		if (_podStrapped && Time.time >= _podNextIgnore) {
			_podNextIgnore = Time.time + 1f;
			PodIgnoreRefresh("every second while belted");
		}
		// Without fingertips a hand near a button presses it; launch only with the cover swung open.
		if (!Fingertip.Known) {
			foreach (var (button, send) in _podHandButtons) {
				if (!button || Time.time < _nextHandPress) continue;
				// Launch needs the cover at least 35 degrees from home.
				if (send == "Send_PodLaunch" && (!_pod.Cover || Quaternion.Angle(_pod.Cover.localRotation, _pod.CoverHome) < 35f)) continue;
				if (Near(BoneLib.Player.LeftHand, button) || Near(BoneLib.Player.RightHand, button)) {
					// 1.5 s between hand presses, and only one press per frame.
					_nextHandPress = Time.time + 1.5f;
					Send(send);
					break;
				}
			}
		}
		PodCamera();
		PodScreens();
		PodLights();
	}


	private bool PodOnDock => _podPhase == PodPhase.Docked || _podPhase == PodPhase.Sealing || _podPhase == PodPhase.Redock;

	// The view button cycles the pod camera (DOWN is skipped while docked); it renders at 15 fps while you're inside.
	private void PodCamera() {
		if (_a.GetBool("PodCam")) {
			_a.ResetTrigger("PodCam");
			// Ends, because views 1 and 2 are always allowed.
			do _podView = (_podView + 1) % 3;
			while (_podView == 0 && PodOnDock);
			PodCamPlace();
			MelonLogger.Msg("[StationShip] escape pod camera: " + PodViews[_podView]);
		}
		// Also leave DOWN if the pod docks while it's showing.
		if (_podView == 0 && PodOnDock) {
			_podView = 1;
			PodCamPlace();
			MelonLogger.Msg("[StationShip] escape pod camera: FRONT (DOWN is blocked while docked)");
		}
		var cam = _pod.Cam;
		if (!cam) return;
		bool live = MeInPod();
		if (live != _podCamLive) {
			_podCamLive = live;
			// Zero makes the first frame render at once.
			_podNextCam = 0f;
			PodCamPlace();
			MelonLogger.Msg("[StationShip] escape pod camera " + (live ? "on: you're inside" : "off"));
		}
		bool dot = live && Time.unscaledTime % 1f < 0.6f;
		if (dot != _podLiveDot) {
			_podLiveDot = dot;
			PodCamLabel();
		}
		bool render = false;
		if (live) {
			float now = Time.unscaledTime;
			if (now >= _podNextCam) {
				// Steps of 1/15 s, but never behind now, so a stall doesn't bring a burst of
				// renders. The camera is enabled only on frames it renders.
				_podNextCam = Mathf.Max(_podNextCam + 1f / 15f, now);
				render = true;
			}
		}
		if (cam.enabled != render) cam.enabled = render;
	}

	private void PodCamPlace() {
		if (_pod == null) return;
		var mount = _pod.Mounts[_podView];
		if (_pod.Cam && mount) _pod.Cam.transform.SetPositionAndRotation(mount.position, mount.rotation);
		PodCamLabel();
	}

	// The view's name, plus a blinking LIVE tag while the camera runs.
	private void PodCamLabel() {
		Canvas label = _pod?.CamName;
		if (label == null) return;
		if (!_podCamLive) {
			Draw(label, PodViews[_podView], 1, AirWhite, "", AirWhite);
			return;
		}
		label.Clear();
		string name = PodViews[_podView];
		// Centred at 6 px per character, with at least 1 px of margin.
		label.Text(name, Mathf.Max(1, (label.W - name.Length * 6) / 2), label.H - 3, AirWhite, 1);
		// The LIVE tag block is 30 px wide, centred.
		int x = (label.W - 30) / 2;
		if (_podLiveDot) label.Box(x + 2, 6, 2, LiveRed);
		label.Text("LIVE", x + 7, 9, LiveRed, 1);
		label.Show();
	}

	// Cabin lights at 30 fps when you're within 60 m: a blinking alarm while sealing and before takeoff home, otherwise the panel-lights setting.
	private void PodLights() {
		if (_pod.Rgb.Count == 0 || Time.time < _podNextLight) return;
		_podNextLight = Time.time + 1f / 30f;
		// Nothing beyond 60 m, compared squared.
		if (!BoneLib.Player.Head || (BoneLib.Player.Head.position - _pod.Pod.position).sqrMagnitude > 60f * 60f) return;
		float now = Time.time;
		// Settings above 3 fall to the dim default.
		int mode = Mathf.Clamp(StationMod.PrefPanelLights.Value, 0, 3);
		Color? alarm = null;
		if (_podPhase == PodPhase.Sealing || (_podPhase == PodPhase.Return && PodT < PodHatchSecs))
			alarm = now * 2.5f % 1f < 0.5f ? new Color(1.6f, 0.75f, 0.08f) : new Color(0.2f, 0.09f, 0.01f);
		int n = _pod.Rgb.Count;
		for (int i = 0; i < n; i++) {
			Color col;
			if (alarm.HasValue) col = alarm.Value;
			else {
				switch (mode) {
					// i / n spreads the hues evenly round the ring.
					case 0: col = Hue(now * 0.07f + (float)i / n, 1.45f); break;
					case 1:
						col = _podPhase == PodPhase.Docked ? new Color(0.2f, 1.2f, 0.35f)
							: _podPhase == PodPhase.Landed ? new Color(0.3f, 0.9f, 1.4f)
							: new Color(1.4f, 0.8f, 0.1f);
						break;
					case 2: col = SpeakerColor(i) * 1.2f; break;
					default: col = new Color(0.03f, 0.03f, 0.035f); break;
				}
			}
			_pod.Rgb[i]?.SetColor(KpColor, col);
		}
	}
}
