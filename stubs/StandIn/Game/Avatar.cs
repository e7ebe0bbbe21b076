// Stand-in for the game's avatar framework: the avatar, its eyes, animation and attachments, and
// the equippable weapons; not the game's code. Equipping loads the model at the asset path from
// Resources and puts a copy in the avatar's hand.
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppScheduleOne.AvatarFramework
{
    using Il2CppScheduleOne.AvatarFramework.Equipping;

    public sealed class Avatar : MonoBehaviour
    {
        public AvatarEquippable CurrentEquippable { get; private set; }

        /// <summary>Chest height above the feet.</summary>
        public Vector3 CenterPoint => transform.position + Vector3.up;

        /// <summary>
        /// Replaces the held item with a copy of the model at assetPath; an empty or unknown path leaves
        /// the hands empty and returns null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AvatarEquippable SetEquippable(string assetPath)
        {
            if (CurrentEquippable != null) UnityEngine.Object.DestroyImmediate(CurrentEquippable.gameObject);
            CurrentEquippable = null;
            var model = string.IsNullOrEmpty(assetPath) ? null : Resources.Load<GameObject>(assetPath);
            if (model == null) return null;
            var copy = UnityEngine.Object.Instantiate(model, transform);
            copy.SetActive(true);
            CurrentEquippable = copy.GetComponent<AvatarEquippable>();
            return CurrentEquippable;
        }
    }

    /// <summary>Blinks on the shared coroutine runner from the moment its NPC starts on a client.</summary>
    public sealed class Eye : MonoBehaviour
    {
        public Coroutine _blinkRoutine;
        public Coroutine _setStateRoutine;

        public bool Closed { get; private set; }

        internal void StartBlinking() =>
            _blinkRoutine = Il2Cpp.CoroutineService.Instance?.StartCoroutine(Blink());

        private IEnumerator Blink()
        {
            while (true)
            {
                yield return new WaitForSeconds(4f);
                Closed = true;
                yield return new WaitForSeconds(0.15f);
                Closed = false;
            }
        }
    }
}

namespace Il2CppScheduleOne.AvatarFramework.Animation
{
    public sealed class AvatarAnimation : MonoBehaviour
    {
        public Coroutine standUpRoutine;
        public Coroutine seatRoutine;
        public bool StandUpAnimationPlaying;
    }
}

namespace Il2CppScheduleOne.AvatarFramework.Equipping
{
    public class AvatarEquippable : MonoBehaviour
    {
        public string AssetPath = "";
    }

    public class AvatarWeapon : AvatarEquippable
    {
        public float Damage = 10f;
        public float MinUseRange;
        public float MaxUseRange = 1.5f;
        public float CooldownDuration = 1f;
    }

    /// <summary>A gun: each shot uses a round, and an empty magazine takes ReloadTime to refill.</summary>
    public sealed class AvatarRangedWeapon : AvatarWeapon
    {
        public int MagazineSize = 7;
        public int currentAmmo = 7;
        public float MaxFireRate = 0.5f;
        public float ReloadTime = 2f;
        public float HitChance_MinRange = 0.7f;
        public float HitChance_MaxRange = 0.25f;
        public float AimTime_Min = 0.5f;
        public float AimTime_Max = 1f;
        public int MaxMovingShotsBeforeReposition = 2;
        public int MaxStationaryShotsBeforeReposition = 2;
        public bool CanShootWhileMoving = true;
    }

    /// <summary>Fists; every NPC's combat falls back on one.</summary>
    public sealed class AvatarMeleeWeapon : AvatarWeapon
    {
    }
}

namespace Il2CppScheduleOne.Core.Avatar
{
    /// <summary>Clothing or an accessory worn on the avatar.</summary>
    public sealed class AvatarAttachment : MonoBehaviour
    {
    }

    /// <summary>A body part model of the avatar.</summary>
    public sealed class AvatarObject : MonoBehaviour
    {
    }
}
