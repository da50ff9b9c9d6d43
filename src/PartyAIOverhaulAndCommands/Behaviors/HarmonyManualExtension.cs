/*
 * Applies, removes and detects Harmony patches at runtime, as extension methods on a patch-holder
 * type. HarmonyManualPatch resolves the target method or constructor, picks up the holder's hook
 * methods by name, patches with them and returns the resolved original. That original can later be
 * passed to the second UnHarmonyManualPatch overload or to IsHarmonyCheckPatch. The patch and
 * unpatch methods do nothing when the holder type is not a class.
 */
using HarmonyLib;
using System;
using System.Reflection;

namespace PartyAiOverhaulAndCommands.Behaviors
{
    public static class HarmonyManualExtension
    {
		public static MethodBase HarmonyManualPatch(this Type targetType, Harmony harmony, Type originalType, string originalMethod, Type[] types = null)
		{
			MethodBase original = null;
			if (targetType.IsClass)
			{
				// A method name equal to the type's own name selects a constructor. For example,
				// originalType MobileParty with originalMethod "MobileParty" resolves a
				// MobileParty constructor matching types.
				if (originalMethod == originalType.Name)
				{
					original = AccessTools.Constructor(originalType, types, false);
				}
				else
				{
					original = AccessTools.Method(originalType, originalMethod, types, null);
				}

				// Hooks are found only by their exact names on the holder. Any hook that is absent
				// stays null, and Harmony's Patch ignores null hooks.
				MethodInfo prefixMethod = AccessTools.Method(targetType, "Prefix", null, null);
				MethodInfo postfixMethod = AccessTools.Method(targetType, "Postfix", null, null);
				MethodInfo transpilerMethod = AccessTools.Method(targetType, "Transpiler", null, null);
				MethodInfo finalizerMethod = AccessTools.Method(targetType, "Finalizer", null, null);

				HarmonyMethod prefix = prefixMethod == null ? null : new HarmonyMethod(prefixMethod);
				HarmonyMethod postfix = postfixMethod == null ? null : new HarmonyMethod(postfixMethod);
				HarmonyMethod transpiler = transpilerMethod == null ? null : new HarmonyMethod(transpilerMethod);
				HarmonyMethod finalizer = finalizerMethod == null ? null : new HarmonyMethod(finalizerMethod);

				harmony.Patch(original, prefix, postfix, transpiler, finalizer);
			}
			return original;
		}

		public static void UnHarmonyManualPatch(this Type targetType, Harmony harmony, Type originalType, string originalMethod, Type[] types = null)
		{
			if (targetType.IsClass)
			{
				MethodBase original;
				if (originalMethod == originalType.Name)
				{
					original = AccessTools.Constructor(originalType, types, false);
				}
				else
				{
					original = AccessTools.Method(originalType, originalMethod, types, null);
				}
				// Passing harmony.Id removes only the patches this Harmony instance added, leaving
				// other owners' patches on the same method.
				harmony.Unpatch(original, HarmonyPatchType.All, harmony.Id);
			}
		}

		public static void UnHarmonyManualPatch(this Type targetType, Harmony harmony, MethodBase originalMethod)
		{
			if (targetType.IsClass && originalMethod != null)
			{
				harmony.Unpatch(originalMethod, HarmonyPatchType.All, harmony.Id);
			}
		}

		public static bool IsHarmonyCheckPatch(this Type targetType, Harmony harmony, MethodBase originalMethod)
		{
			bool patched = false;
			if (originalMethod != null)
			{
				// Matching compares MethodBase references against the methods the Harmony instance
				// reports as patched. A null original answers false without scanning.
				foreach (MethodBase method in harmony.GetPatchedMethods())
				{
					if (method == originalMethod)
					{
						patched = true;
						break;
					}
				}
			}
			return patched;
		}
	}
}
