/*
 * Test-only driver that overwrites the input bank of the character on its own GameObject with a
 * scripted move vector and jump flag. It hooks GenericCharacterMain.GatherInputs so the scripted
 * values are written just before the character state reads input. LateUpdate and FixedUpdate
 * rewrite the same values so nothing else can leave skills, interact or sprint pressed between
 * gathers.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace MW2Highrise
{
    /// <summary>
    /// A very late execution order runs this object's LateUpdate and FixedUpdate after most other
    /// scripts' updates in the same frame.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    internal sealed class HighriseTestInput : MonoBehaviour
    {
        internal Vector3 driveVector { get; set; }
        internal bool wantsJump { get; set; }
        private bool hooked, scriptedJumpWasDown;

        private void OnEnable()
        {
            if (!Plugin.Testing || hooked) return;
            On.EntityStates.GenericCharacterMain.GatherInputs += GatherInputs;
            hooked = true;
        }

        private void OnDisable()
        {
            if (hooked) On.EntityStates.GenericCharacterMain.GatherInputs -= GatherInputs;
            hooked = false;
            scriptedJumpWasDown = false;
            driveVector = Vector3.zero;
            wantsJump = false;
        }

        private void GatherInputs(On.EntityStates.GenericCharacterMain.orig_GatherInputs orig,
            GenericCharacterMain self)
        {
            // The hook fires for every GenericCharacterMain, so values are written only when the
            // state machine belongs to this object.
            if (Plugin.Testing && isActiveAndEnabled && self.outer &&
                self.outer.gameObject == gameObject)
                Clear(true);
            orig(self);
        }

        private void LateUpdate() => Clear(false);
        private void FixedUpdate() => Clear(false);

        private void Clear(bool gather)
        {
            if (!Plugin.Testing) return;
            var body = GetComponent<CharacterBody>();
            if (!body || !body.inputBank) return;
            var bank = body.inputBank;

            Vector3 movement = driveVector;
            // Input is flattened and clamped: (3,5,4) becomes (3,0,4) with magnitude 5, and is
            // stored as (0.6,0,0.8).
            movement.y = 0f;
            bank.moveVector = Vector3.ClampMagnitude(movement, 1f);

            // Never enable ordinary offline actions in a scripted-input bot.
            bank.skill1.PushState(false);
            bank.skill2.PushState(false);
            bank.skill3.PushState(false);
            bank.skill4.PushState(false);
            bank.interact.PushState(false);
            bank.sprint.PushState(false);

            if (gather)
            {
                // Pushing last gather's scripted value before the current one gives the button a
                // previous state and a current state, so the bank sees the transition between
                // them.
                bank.jump.PushState(scriptedJumpWasDown);
                bank.jump.PushState(wantsJump);
                scriptedJumpWasDown = wantsJump;
            }
            else if (!wantsJump)
                bank.jump.PushState(false);
        }
    }
}
