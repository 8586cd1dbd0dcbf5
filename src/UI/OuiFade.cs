/*
 * Coroutines that fade a TextMenu in over a quarter second, focusing it only at the end, and fade
 * it out, unfocusing it first.
 */
using System.Collections;
using Monocle;

namespace Celeste.Mod.CelesteRanked.UI;

// Shared fade used by the Ranked screen chain.
internal static class OuiFade
{
	public static IEnumerator In(TextMenu menu)
	{
		for (float t = 0f; t < 0.25f; t += Engine.DeltaTime)
		{
			menu.Alpha = t / 0.25f;
			yield return null;
		}
		menu.Alpha = 1f;
		menu.Focused = true;
	}

	public static IEnumerator Out(TextMenu menu)
	{
		if (menu != null)
		{
			menu.Focused = false;
		}
		// Each step subtracts four times the frame time, so the fade from 1 to 0 lasts a quarter
		// second.
		for (float t = 1f; t > 0f; t -= Engine.DeltaTime * 4f)
		{
			if (menu != null)
			{
				menu.Alpha = t;
			}
			yield return null;
		}
	}
}
