// Stand-in for the game's hook endpoints that MonoMod's HookGen makes (namespaces On.RoR2 and IL.RoR2),
// which are not on this machine. An On hook runs around the game's method, the hook added last outermost.
// An IL hook's manipulators are kept; no game method is compiled here for them to rewrite.
using MonoMod.Cil;

namespace On.RoR2
{
    public static class CharacterBody
    {
        public delegate void orig_OnKilledOther(global::RoR2.CharacterBody self, global::RoR2.DamageReport damageReport);
        public delegate void hook_OnKilledOther(orig_OnKilledOther orig, global::RoR2.CharacterBody self, global::RoR2.DamageReport damageReport);

        public static event hook_OnKilledOther OnKilledOther;

        internal static void Call(global::RoR2.CharacterBody self, global::RoR2.DamageReport damageReport, orig_OnKilledOther orig)
        {
            foreach (hook_OnKilledOther hook in OnKilledOther?.GetInvocationList() ?? new System.Delegate[0])
            {
                var inner = orig;
                orig = (body, report) => hook(inner, body, report);
            }
            orig(self, damageReport);
        }
    }

    public static class RoR2Application
    {
        public static class UnitySystemConsoleRedirector
        {
            public delegate void orig_Redirect();
            public delegate void hook_Redirect(orig_Redirect orig);

            public static event hook_Redirect Redirect;

            internal static void Call(orig_Redirect orig)
            {
                foreach (hook_Redirect hook in Redirect?.GetInvocationList() ?? new System.Delegate[0])
                {
                    var inner = orig;
                    orig = () => hook(inner);
                }
                orig();
            }
        }
    }
}

namespace IL.RoR2
{
#pragma warning disable CS0067 // kept, never run
    public static class CharacterBody
    {
        public static event ILContext.Manipulator HandleConstructTurret;
        public static event ILContext.Manipulator RecalculateStats;
    }
}
