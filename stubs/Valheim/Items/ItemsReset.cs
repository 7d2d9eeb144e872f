// Stand-in glue for the game Valheim's item, GUI and console stand-ins: clears their static state
// when the engine stand-in resets (UnityEngine.Engine.Resetting), written for this project.
using System.Runtime.CompilerServices;
using UnityEngine;

#pragma warning disable CA2255 // a module initializer is how this stand-in hooks the engine reset
internal static class ItemsReset
{
    [ModuleInitializer]
    internal static void Register()
    {
        Engine.Resetting += Reset;
    }

    private static void Reset()
    {
        Terminal.ResetStatics();
        Piece.ResetStatics();
        CraftingStation.ResetStatics();
        ZInput.ResetStatics();
        InventoryGui.instance = null;
        ObjectDB.instance = null;
        Console.instance = null;
        Chat.instance = null;
        Menu.instance = null;
        MessageHud.instance = null;
        GameCamera.instance = null;
        ZCursor.LockState = CursorLockMode.None;
        ZCursor.Show();
    }
}
