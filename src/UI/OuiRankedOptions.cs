/*
 * shows the ranked mod's own options menu in the overworld, built by MenuOptions.Create and
 * sliding in and out like the mod options screen. IsOpen is set at the start of Enter and cleared
 * only after Leave finishes sliding out. cancelling saves the ranked settings and returns to the
 * main menu, then Leave flushes user data before the slide.
 */
using System.Collections;
using Celeste;
using Celeste.Mod.CelesteRanked;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod.CelesteRanked.UI;

namespace Celeste.Mod.CelesteRanked.UI;

public class OuiRankedOptions : Oui
{
    private TextMenu menu;
    private float alpha;

    internal static bool IsOpen;

    private void ReloadMenu()
    {
        // keeps the old menu's selection and position across a rebuild; on the first build old is
        // -1 so the new menu keeps its own defaults
        Vector2 oldPos = menu?.Position ?? Vector2.Zero;
        int old = menu?.Selection ?? -1;
        if (menu != null)
            Scene.Remove(menu);

        TextMenu newMenu = MenuOptions.Create(inGame: false);

        if (old >= 0)
        {
            newMenu.Selection = old;
            newMenu.Position = oldPos;
        }

        menu = newMenu;
        Scene.Add(newMenu);
    }

    public override IEnumerator Enter(Oui from)
    {
        // stays true through the whole slide in and until Leave completes
        IsOpen = true;
        ReloadMenu();
        Visible = true;
        menu.Visible = true;
        menu.Focused = false;
        for (float p = 0f; p < 1f; p += Engine.DeltaTime * 4f)
        {
            menu.X = 2880f + -1920f * Ease.CubeOut(p);
            alpha = Ease.CubeOut(p);
            yield return null;
        }

        menu.X = 960f;
        alpha = 1f;
        menu.Focused = true;
    }

    public override IEnumerator Leave(Oui next)
    {
        Audio.Play("event:/ui/main/whoosh_large_out");

        if (menu != null)
            menu.Focused = false;
        UserIO.SaveHandler(false, true);
        while (UserIO.Saving)
            yield return null;

        for (float p = 0f; p < 1f; p += Engine.DeltaTime * 4f)
        {
            if (menu != null)
                menu.X = 960f + 1920f * Ease.CubeIn(p);
            alpha = 1f - Ease.CubeIn(p);
            yield return null;
        }

        if (menu != null)
        {
            menu.Visible = false;
            menu.RemoveSelf();
            menu = null;
        }
        Visible = false;
        IsOpen = false;
    }

    public override void Update()
    {
        if (menu != null && menu.Focused && Selected && Input.MenuCancel.Pressed)
        {
            Audio.Play("event:/ui/main/button_back");
            // ranked settings are saved here because Leave only runs the user data save
            CelesteRankedModule.Instance.SaveSettings();
            Overworld.Goto<OuiMainMenu>();
        }

        base.Update();
    }

    public override void Render()
    {
        if (menu != null && alpha > 0f)
            Draw.Rect(-10f, -10f, 1940f, 1100f, Color.Black * alpha * 0.4f);

        base.Render();
    }
}
