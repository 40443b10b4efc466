using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ReanimatedMadaraMod
{
    /// <summary>Forest cast: faces the flat aim, plays the cast clip, voice and chakra sound, and on the server spawns
    /// the forest along the aim ray. Movement and facing are held for the first 0.4 s; the state lasts 0.6 s.</summary>
    public sealed class ForestCast : BaseSkillState
    {
        public const float Duration = 0.6f, RootFor = 0.4f;
        ActionPlay act;
        Vector3 dir;

        public override void OnEnter()
        {
            base.OnEnter();
            Ray ray = GetAimRay();
            dir = Aim.Flat(ray.direction);
            if (characterDirection) characterDirection.forward = dir;
            // The 1.5 s aim outlasts the 0.6 s state.
            characterBody.SetAimTimer(1.5f);
            StartAimMode(1.5f, false);
            CharVisual v = CharVisual.Find(characterBody);
            if (v)
            {
                act = new ActionPlay { clip = "spl1s", startF = 18f, endF = 44f, duration = Duration };
                v.PlayAction(act);
            }
            Snd.Voice(characterBody, "Forest", 2f);
            Snd.Sfx("Chakra_Burst", gameObject);
            // Only the server spawns the forest. It uses the full aim ray, while facing uses the
            // flattened one.
            if (NetworkServer.active) ForestActor.Spawn(characterBody, ray);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Movement and facing are held only for the first 0.4 s. After that the character
            // moves freely until the state ends at 0.6 s.
            if (fixedAge < RootFor && characterMotor)
            {
                characterMotor.moveDirection = Vector3.zero;
                if (characterDirection) characterDirection.forward = dir;
            }
            // Only the authority ends the state.
            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            CharVisual v = CharVisual.Find(characterBody);
            // act stays null when no visual existed on entry.
            if (v && act != null) v.EndAction(act);
            base.OnExit();
        }

        /// <summary>
        /// For the first 0.4 s only priority-skill interrupts end the cast; after that any skill
        /// can.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority()
            => fixedAge < RootFor ? InterruptPriority.PrioritySkill : InterruptPriority.Skill;
    }
}
