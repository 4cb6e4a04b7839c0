// Stand-in for the game's people (NPCs, the police, avatars, their effects and equippables): written from
// the callers, not the game. Each NPC keeps what is done to it, so the `npcs` command can print it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.Noise;
using Il2CppScheduleOne.Vision;
using Il2CppScheduleOne.VoiceOver;
using UnityEngine;

namespace Il2CppScheduleOne.NPCs
{
    public class NPC : MonoBehaviour
    {
        public NPCHealth Health { get; }
        public NPCMovement Movement { get; }
        public NPCAwareness Awareness { get; } = new();
        public NPCBehaviour Behaviour { get; } = new();
        public Il2CppScheduleOne.AvatarFramework.Avatar Avatar { get; internal set; }

        internal readonly List<string> Lines = new();
        internal readonly List<EVOLineType> Voice = new();
        internal readonly List<string> Products = new();
        internal readonly Dictionary<ENoiseType, int> Heard = new();
        /// <summary>Where the NPC walks to and fro; null to stand still.</summary>
        internal Vector3[] Route;
        private int _leg;
        private string _bubble;
        private float _bubbleUntil, _scaleTo = 1f, _scaleRate;

        public NPC() { Health = new NPCHealth(this); Movement = new NPCMovement(this); }

        public void ShowWorldSpaceDialogue(string text, float duration)
        {
            Lines.Add(text);
            _bubble = text;
            _bubbleUntil = Time.time + duration;
        }

        public void PlayVO(EVOLineType line, bool flag = false) => Voice.Add(line);

        /// <summary>Grows or shrinks to scale over lerpTime seconds.</summary>
        public void SetScale(float scale, float lerpTime)
        {
            _scaleTo = scale;
            _scaleRate = lerpTime > 0f ? Mathf.Abs(scale - transform.localScale.y) / lerpTime : 0f;
            if (lerpTime <= 0f) transform.localScale = Vector3.one * scale;
        }

        internal virtual void HearNoise(Vector3 origin, ENoiseType type) => Heard[type] = Heard.GetValueOrDefault(type) + 1;

        /// <summary>One frame of the NPC's own life: animation, scale, walking.</summary>
        internal void Tick(float dt)
        {
            Avatar.Animate();
            transform.localScale = Vector3.one * Mathf.MoveTowards(transform.localScale.y, _scaleTo, _scaleRate * dt);
            if (_bubble != null && Time.time > _bubbleUntil) _bubble = null;
            if (Route == null || Health.IsDead || Health.IsKnockedOut || Avatar.Ragdolled || Time.time < Movement.StumbleUntil) return;
            var to = Route[_leg] - transform.position;
            to.y = 0f;
            var step = 1.4f * Movement.SpeedController.Speed * dt;
            if (to.magnitude <= step) { _leg = (_leg + 1) % Route.Length; return; }
            transform.rotation = Quaternion.LookRotation(to, Vector3.up);
            transform.position += to.normalized * step;
        }

        /// <summary>One line: where and how the NPC is, then whatever has been done to it.</summary>
        internal string Describe()
        {
            var p = transform.position;
            var s = $"{name} at ({p.x:0.0}, {p.y:0.0}, {p.z:0.0}) health {Health.Health:0} scale {transform.localScale.y:0.00} speed {Movement.SpeedController.Speed:0.00}";
            var bits = new List<string>();
            if (Health.IsDead) bits.Add("dead");
            if (Health.IsKnockedOut) bits.Add("knocked out");
            if (Health.Damage > 0f) bits.Add($"damage {Health.Damage:0}");
            if (Avatar.Ragdolled) bits.Add("ragdolled");
            if (Movement.Ragdolls > 0) bits.Add($"ragdolls {Movement.Ragdolls}");
            if (Movement.Stumbles > 0) bits.Add($"stumbles {Movement.Stumbles}");
            if (_bubble != null) bits.Add($"says \"{_bubble}\"");
            if (Lines.Count > 0) bits.Add($"lines {Lines.Count}, last \"{Lines[^1]}\"");
            if (Voice.Count > 0) bits.Add($"vo {string.Join(",", Voice.Distinct())} ({Voice.Count})");
            foreach (var c in Movement.SpeedController.Controls) bits.Add($"speed control {c.Key}={c.Value.Speed:0.00}@{c.Value.Priority}");
            if (Products.Count > 0) bits.Add("effects " + string.Join(",", Products));
            foreach (var k in Avatar.Effects.SkinColorSmoother.Overrides.Keys) bits.Add("skin " + k);
            foreach (var k in Avatar.Effects.WeightOverrides.Keys) bits.Add("weight " + k);
            if (Awareness.VisionCone.RangeMultiplier != 1f) bits.Add($"vision {Awareness.VisionCone.RangeMultiplier:0.00}");
            foreach (var b in Behaviours())
            {
                if (b.Active) bits.Add("active " + b.Name);
                if (b.Disables > 0) bits.Add($"disabled {b.Name} x{b.Disables}");
            }
            foreach (var h in Heard) bits.Add($"heard {h.Key} x{h.Value}");
            return bits.Count == 0 ? s : s + "; " + string.Join("; ", bits);
        }

        internal virtual IEnumerable<BehaviourState> Behaviours() { yield return Behaviour.CombatBehaviour; }
    }

    public class NPCHealth
    {
        private readonly NPC _npc;
        public float Health = 100f;
        internal float Damage;
        public bool IsDead { get; private set; }
        public bool IsKnockedOut { get; private set; }

        internal NPCHealth(NPC npc) => _npc = npc;

        /// <summary>At zero health a lethal hit kills, any other knocks out; either way they drop.</summary>
        public void TakeDamage(float damage, bool isLethal = true)
        {
            if (IsDead) return;
            Damage += damage;
            Health = Mathf.Max(0f, Health - damage);
            if (Health > 0f) return;
            if (isLethal) IsDead = true; else IsKnockedOut = true;
            if (!_npc.Avatar.Ragdolled) _npc.Movement.ActivateRagdoll_Server(_npc.transform.position, -_npc.transform.forward, 0f);
        }
    }

    public class NPCMovement
    {
        private readonly NPC _npc;
        public NPCSpeedController SpeedController { get; } = new();
        internal int Stumbles, Ragdolls;
        internal float StumbleUntil;

        internal NPCMovement(NPC npc) => _npc = npc;

        /// <summary>A stumble stops them for a second.</summary>
        public void Stumble() { Stumbles++; StumbleUntil = Time.time + 1f; }

        public void FacePoint(Vector3 point, float time)
        {
            var d = point - _npc.transform.position;
            d.y = 0f;
            if (d.sqrMagnitude > 1e-6f) _npc.transform.rotation = Quaternion.LookRotation(d, Vector3.up);
        }

        public void ActivateRagdoll_Server(Vector3 point, Vector3 direction, float force) { Ragdolls++; _npc.Avatar.SetRagdolled(true); }

        /// <summary>Stands them up; throws when they are not down.</summary>
        public void DeactivateRagdoll()
        {
            if (!_npc.Avatar.Ragdolled) throw new InvalidOperationException("Not ragdolled.");
            _npc.Avatar.SetRagdolled(false);
        }
    }

    /// <summary>Keyed speed limits; the highest priority one holds the NPC to its speed (0 to 1).</summary>
    public class NPCSpeedController
    {
        internal readonly Dictionary<string, (float Speed, int Priority)> Controls = new();

        public void AddSpeedControl(string id, float speed, int priority, SpeedControl.EType type) => Controls[id] = (speed, priority);
        public void RemoveSpeedControl(string id) => Controls.Remove(id);

        internal float Speed => Controls.Count == 0 ? 1f : Controls.Values.OrderByDescending(c => c.Priority).First().Speed;
    }

    public class SpeedControl
    {
        public enum EType { Fraction }
    }

    public class NPCAwareness
    {
        public VisionCone VisionCone { get; } = new();
    }

    public class NPCBehaviour
    {
        public BehaviourState CombatBehaviour { get; } = new("Combat");
    }

    /// <summary>Something an NPC can be doing: Enabled when switched on, Active while it runs.</summary>
    public class BehaviourState
    {
        internal readonly string Name;
        internal int Disables;
        public bool Enabled { get; private set; }
        public bool Active { get; private set; }

        internal BehaviourState(string name) => Name = name;
        internal void Enable() => Enabled = Active = true;

        public void Disable()
        {
            if (Enabled || Active) Disables++;
            Enabled = Active = false;
        }
    }
}

namespace Il2CppScheduleOne.Police
{
    /// <summary>A police officer: a gunshot within earshot starts a pursuit.</summary>
    public class PoliceOfficer : Il2CppScheduleOne.NPCs.NPC
    {
        public Il2CppScheduleOne.NPCs.BehaviourState PursuitBehaviour { get; } = new("Pursuit");
        public Il2CppScheduleOne.NPCs.BehaviourState BodySearchBehaviour { get; } = new("BodySearch");

        internal override void HearNoise(Vector3 origin, ENoiseType type)
        {
            base.HearNoise(origin, type);
            if (type == ENoiseType.Shotfire) PursuitBehaviour.Enable();
        }

        internal override IEnumerable<Il2CppScheduleOne.NPCs.BehaviourState> Behaviours() =>
            base.Behaviours().Append(PursuitBehaviour).Append(BodySearchBehaviour);
    }
}

namespace Il2CppScheduleOne.Vision
{
    public class VisionCone
    {
        /// <summary>0 blinds.</summary>
        public float RangeMultiplier = 1f;
    }
}

namespace Il2CppScheduleOne.VoiceOver
{
    public enum EVOLineType
    {
        None, Greeting, Question, Surprised, Alerted, Annoyed, Acknowledge, Hurt, Grunt, Think,
        Angry, Concerned, Yell, Sigh, Yes, No, Command, Cough, Tired, Giggle
    }
}

namespace Il2CppScheduleOne.AvatarFramework
{
    /// <summary>A body: its animator's bones, its effects, and the equippable in its hand.</summary>
    public class Avatar : MonoBehaviour
    {
        public AvatarEffects Effects { get; } = new();
        public bool Ragdolled { get; private set; }
        internal Transform Hand;
        internal AvatarEquippable Equipped;
        internal bool MeshesVisible = true;
        internal readonly List<Transform> Bones = new();

        /// <summary>Loads the equippable at assetPath into the hand (an empty path clears it); null when there is none.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AvatarEquippable SetEquippable(string assetPath)
        {
            if (Equipped != null) Destroy(Equipped.gameObject);
            Equipped = null;
            if (string.IsNullOrEmpty(assetPath) || !StandIn.World.Assets.TryGetValue(assetPath, out var prefab)) return null;
            Equipped = Instantiate(prefab.gameObject, Hand, false).GetComponent<AvatarEquippable>();
            if (!MeshesVisible) ShowMeshes(false);
            return Equipped;
        }

        internal void ShowMeshes(bool on)
        {
            MeshesVisible = on;
            foreach (var r in GetComponentsInChildren<Renderer>(true)) r.enabled = on;
        }

        internal void SetRagdolled(bool on)
        {
            Ragdolled = on;
            GetComponent<Animator>().enabled = !on;
        }

        /// <summary>The animator's pass: bones back to their pose (unturned) while it runs.</summary>
        internal void Animate()
        {
            if (!GetComponent<Animator>().enabled) return;
            foreach (var bone in Bones) bone.localRotation = Quaternion.identity;
        }
    }

    public class AvatarEffects
    {
        public SkinColorSmoother SkinColorSmoother { get; } = new();
        internal readonly Dictionary<string, (float Weight, int Priority)> WeightOverrides = new();

        public void AddAdditionalWeightOverride(float weight, int priority, string key, bool flag) => WeightOverrides[key] = (weight, priority);
        public void RemoveAdditionalWeightOverride(string key, bool flag) => WeightOverrides.Remove(key);
    }

    /// <summary>Keyed skin colour overrides.</summary>
    public class SkinColorSmoother
    {
        internal readonly Dictionary<string, (Color Color, int Priority)> Overrides = new();

        public void AddOverride(Color color, int priority, string key) => Overrides[key] = (color, priority);
        public void RemoveOverride(string key) => Overrides.Remove(key);
    }
}

namespace Il2CppScheduleOne.AvatarFramework.Equipping
{
    /// <summary>A third-person equippable, loaded by its asset path.</summary>
    public class AvatarEquippable : MonoBehaviour
    {
        public string AssetPath;
    }
}
