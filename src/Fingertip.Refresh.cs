using BoneLib;
using MelonLoader;
using UnityEngine;

namespace StationShip
{
    internal static partial class Fingertip
    {
        // Once a frame: both index fingertips of the avatar worn now. The finger bones are looked
        // up again only when the avatar changes; an avatar without them is named once in the log,
        // and its tips stay unknown.
        private static void Refresh()
        {
            if (_frame == Time.frameCount) return;
            _frame = Time.frameCount;
            _known = false;
            var rig = Player.RigManager;
            var avatar = rig != null ? rig.avatar : null;
            if (avatar == null) return;
            if (avatar.Pointer != _avatar)
            {
                _avatar = avatar.Pointer;
                var anim = avatar.GetComponent<Animator>();
                _li = anim != null ? anim.GetBoneTransform(HumanBodyBones.LeftIndexIntermediate) : null;
                _ld = anim != null ? anim.GetBoneTransform(HumanBodyBones.LeftIndexDistal) : null;
                _ri = anim != null ? anim.GetBoneTransform(HumanBodyBones.RightIndexIntermediate) : null;
                _rd = anim != null ? anim.GetBoneTransform(HumanBodyBones.RightIndexDistal) : null;
                if ((_li == null || _ld == null || _ri == null || _rd == null) && _said.Add(_avatar))
                    MelonLogger.Msg($"[StationShip] avatar {avatar.name} has no index finger bones: no fingertip presses with it");
            }
            if (_li == null || _ld == null || _ri == null || _rd == null) return;
            _tl = Tip(_li, _ld);
            _tr = Tip(_ri, _rd);
            _known = true;
        }
    }
}
