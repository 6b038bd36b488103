// Stand-in for the generated hook library (On.*): each hook event wraps its handlers around the
// stand-in's own method, the handler added last outermost.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace On
{
    internal sealed class HookChain<TOrig, THook> where TOrig : Delegate where THook : Delegate
    {
        private readonly List<THook> hooks = new List<THook>();
        internal void Add(THook hook) => hooks.Add(hook);
        internal void Remove(THook hook) => hooks.Remove(hook);

        internal TOrig Around(TOrig inner, Func<THook, TOrig, TOrig> wrap)
        {
            TOrig call = inner;
            foreach (THook hook in hooks.ToArray()) call = wrap(hook, call);
            return call;
        }
    }
}

namespace On.RoR2
{
    public static class DirectorCore
    {
        public delegate GameObject orig_TrySpawnObject(global::RoR2.DirectorCore self, global::RoR2.DirectorSpawnRequest request);
        public delegate GameObject hook_TrySpawnObject(orig_TrySpawnObject orig, global::RoR2.DirectorCore self, global::RoR2.DirectorSpawnRequest request);
        internal static readonly HookChain<orig_TrySpawnObject, hook_TrySpawnObject> chain = new HookChain<orig_TrySpawnObject, hook_TrySpawnObject>();
        public static event hook_TrySpawnObject TrySpawnObject { add => chain.Add(value); remove => chain.Remove(value); }
        internal static GameObject Run(global::RoR2.DirectorCore self, global::RoR2.DirectorSpawnRequest request, orig_TrySpawnObject inner) =>
            chain.Around(inner, (hook, next) => (s, r) => hook(next, s, r))(self, request);
    }

    public static class SaveSystem
    {
        public delegate bool orig_Save(global::RoR2.SaveSystem self, global::RoR2.UserProfile profile, bool blocking);
        public delegate bool hook_Save(orig_Save orig, global::RoR2.SaveSystem self, global::RoR2.UserProfile profile, bool blocking);
        internal static readonly HookChain<orig_Save, hook_Save> chain = new HookChain<orig_Save, hook_Save>();
        public static event hook_Save Save { add => chain.Add(value); remove => chain.Remove(value); }
        internal static bool Run(global::RoR2.SaveSystem self, global::RoR2.UserProfile profile, bool blocking, orig_Save inner) =>
            chain.Around(inner, (hook, next) => (s, p, b) => hook(next, s, p, b))(self, profile, blocking);
    }

    public static class SaveSystemSteam
    {
        public delegate void orig_WriteToDisk(global::RoR2.SaveSystemSteam self, global::RoR2.FileOutput output);
        public delegate void hook_WriteToDisk(orig_WriteToDisk orig, global::RoR2.SaveSystemSteam self, global::RoR2.FileOutput output);
        internal static readonly HookChain<orig_WriteToDisk, hook_WriteToDisk> chain = new HookChain<orig_WriteToDisk, hook_WriteToDisk>();
        public static event hook_WriteToDisk WriteToDisk { add => chain.Add(value); remove => chain.Remove(value); }
        internal static void Run(global::RoR2.SaveSystemSteam self, global::RoR2.FileOutput output, orig_WriteToDisk inner) =>
            chain.Around(inner, (hook, next) => (s, o) => hook(next, s, o))(self, output);
    }

    public static class HealthComponent
    {
        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        internal static readonly HookChain<orig_TakeDamage, hook_TakeDamage> chain = new HookChain<orig_TakeDamage, hook_TakeDamage>();
        public static event hook_TakeDamage TakeDamage { add => chain.Add(value); remove => chain.Remove(value); }
        internal static void Run(global::RoR2.HealthComponent self, global::RoR2.DamageInfo info, orig_TakeDamage inner) =>
            chain.Around(inner, (hook, next) => (s, i) => hook(next, s, i))(self, info);
    }
}

namespace On.RoR2.Projectile
{
    public static class ProjectileManager
    {
        public delegate void orig_FireProjectile_FireProjectileInfo(global::RoR2.Projectile.ProjectileManager self, global::RoR2.Projectile.FireProjectileInfo info);
        public delegate void hook_FireProjectile_FireProjectileInfo(orig_FireProjectile_FireProjectileInfo orig, global::RoR2.Projectile.ProjectileManager self, global::RoR2.Projectile.FireProjectileInfo info);
        internal static readonly HookChain<orig_FireProjectile_FireProjectileInfo, hook_FireProjectile_FireProjectileInfo> chain =
            new HookChain<orig_FireProjectile_FireProjectileInfo, hook_FireProjectile_FireProjectileInfo>();
        /// <summary>
        /// Handlers added to this event are only stored, because this stub has no Run for it. The
        /// hook library would run them around every FireProjectile call.
        /// </summary>
        public static event hook_FireProjectile_FireProjectileInfo FireProjectile_FireProjectileInfo { add => chain.Add(value); remove => chain.Remove(value); }
    }
}

namespace On.EntityStates
{
    public static class GenericCharacterMain
    {
        public delegate void orig_GatherInputs(global::EntityStates.GenericCharacterMain self);
        public delegate void hook_GatherInputs(orig_GatherInputs orig, global::EntityStates.GenericCharacterMain self);
        internal static readonly HookChain<orig_GatherInputs, hook_GatherInputs> chain = new HookChain<orig_GatherInputs, hook_GatherInputs>();
        public static event hook_GatherInputs GatherInputs { add => chain.Add(value); remove => chain.Remove(value); }
        internal static void Run(global::EntityStates.GenericCharacterMain self, orig_GatherInputs inner) =>
            chain.Around(inner, (hook, next) => s => hook(next, s))(self);
    }
}
