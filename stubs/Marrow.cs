// Stand-in for the game's own types (Il2CppSLZ.Marrow, Il2CppSLZ.Marrow.Interaction,
// Il2CppSLZ.VRMK): components with the fields the mod reads, and controllers that record pulses.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace Il2CppSLZ.Marrow.Interaction
{
    /// <summary>
    /// The root of one physical thing, a rig or a prop.
    /// </summary>
    public class MarrowEntity : MonoBehaviour
    {
    }
}

namespace Il2CppSLZ.Marrow
{
    public class RigManager : MonoBehaviour
    {
        public PhysicsRig physicsRig;
        public Avatar avatar;

        /// <summary>
        /// Host call: the game spawns a rig. Its physics rig, the rig's own entity, holds both hands;
        /// its avatar holds a forearm and wrist bone a side, a hand renderer under each wrist, and a
        /// body renderer skinned to the left forearm (bone 0, vertices 0-2) and left wrist (bone 1,
        /// vertices 3-5), with one triangle on each and one bridging them.
        /// </summary>
        public static RigManager Spawn(string name)
        {
            RigManager rig = new GameObject(name).AddComponent<RigManager>();
            rig.physicsRig = AddChild<PhysicsRig>(rig.transform, "PhysicsRig");
            rig.physicsRig.marrowEntity = rig.physicsRig.gameObject.AddComponent<MarrowEntity>();
            rig.physicsRig.leftHand = AddChild<Hand>(rig.physicsRig.transform, "Hand (left)");
            rig.physicsRig.rightHand = AddChild<Hand>(rig.physicsRig.transform, "Hand (right)");

            rig.avatar = AddChild<Avatar>(rig.transform, "Avatar");
            Transform forearmLf = AddChild<Transform>(rig.avatar.transform, "Forearm L");
            rig.avatar.wristLf = AddChild<Transform>(forearmLf, "Wrist L");
            rig.avatar.wristRt = AddChild<Transform>(AddChild<Transform>(rig.avatar.transform, "Forearm R"), "Wrist R");
            AddChild<Renderer>(rig.avatar.wristLf, "Hand Mesh L");
            AddChild<Renderer>(rig.avatar.wristRt, "Hand Mesh R");

            SkinnedMeshRenderer body = AddChild<SkinnedMeshRenderer>(rig.avatar.transform, "Body");
            body.bones = new Il2CppReferenceArray<Transform>(new[] { forearmLf, rig.avatar.wristLf });
            BoneWeight[] weights = new BoneWeight[6];
            for (int i = 0; i < weights.Length; i++)
            {
                weights[i].boneIndex0 = i < 3 ? 0 : 1;
                weights[i].weight0 = 1f;
            }
            body.sharedMesh = new Mesh { name = "Body", boneWeights = new Il2CppStructArray<BoneWeight>(weights) };
            body.sharedMesh.SetTriangles(new Il2CppSystem.Collections.Generic.List<int> { 0, 1, 2, 2, 3, 4, 3, 4, 5 }, 0);
            return rig;
        }

        private static T AddChild<T>(Transform parent, string name) where T : Component, new()
        {
            GameObject child = new GameObject(name);
            child.transform.parent = parent;
            return typeof(T) == typeof(Transform) ? (T)(Component)child.transform : child.AddComponent<T>();
        }
    }

    public class PhysicsRig : MonoBehaviour
    {
        public Hand leftHand;
        public Hand rightHand;
        public MarrowEntity marrowEntity;
    }

    public class Hand : MonoBehaviour
    {
        /// <summary>
        /// What the hand holds, such as a Grip, or null.
        /// </summary>
        public Il2CppObjectBase AttachedReceiver;
        public MonoBehaviour physHand;
        public MonoBehaviour Skeleton;
    }

    public class Grip : MonoBehaviour
    {
    }

    public class WeaponSlot : MonoBehaviour
    {
    }

    public class InventorySlotReceiver : MonoBehaviour
    {
        public WeaponSlot _slottedWeapon;
    }

    public class Magazine : MonoBehaviour
    {
    }

    public class AmmoPlug : MonoBehaviour
    {
        public Magazine magazine;
    }

    public class AmmoSocket : MonoBehaviour
    {
        public AmmoPlug _magazinePlug;
    }

    public record struct HapticPulse(float Delay, float Duration, float Frequency, float Amplitude);

    public class Haptor : Il2CppObjectBase
    {
        public float hap_tap_duration;
        public float hap_tap_frequency;
        public float hap_tap_amplitude;
        public readonly List<HapticPulse> Pulses = new List<HapticPulse>();

        public void SENDHAPTIC(float delay, float duration, float frequency, float amplitude)
        {
            Pulses.Add(new HapticPulse(delay, duration, frequency, amplitude));
        }
    }

    public class BaseController : MonoBehaviour
    {
        public Haptor haptor;
        public readonly List<HapticPulse> Pulses = new List<HapticPulse>();

        /// <summary>
        /// Set by the host while the player holds the thumbstick click down.
        /// </summary>
        public bool ThumbStickHeld { get; set; }

        public bool GetThumbStick()
        {
            return ThumbStickHeld;
        }

        public void HapticAction(float delay, float duration, float frequency, float amplitude)
        {
            Pulses.Add(new HapticPulse(delay, duration, frequency, amplitude));
        }
    }

    public class ArtRig : MonoBehaviour
    {
        public Transform artHandLf;
        public Transform artHandRt;
        public Transform artWristLf;
        public Transform artWristRt;
        public Transform artCarpalLf;
        public Transform artCarpalRt;
    }

    public class HandPoseAnimator : MonoBehaviour
    {
        public Transform hand2Art;
        public Transform handle;
    }
}

namespace Il2CppSLZ.VRMK
{
    public class Avatar : MonoBehaviour
    {
        public Transform wristLf;
        public Transform wristRt;
        public Transform carpalLf;
        public Transform carpalRt;
        public ArtTransforms artTransforms;

        public class ArtTransforms
        {
            public Transform leftHand;
            public Transform rightHand;
        }
    }
}
