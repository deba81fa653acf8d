/*
 * Turns one key press captured while a hotkey is being rebound into new values for two sibling
 * hotkey entries, plus cancel and accept flags. Keys are plain ints, so the caller supplies which
 * values mean Escape and no key, and a predicate for reserved keys. Every path ends by setting all
 * four outputs.
 */
namespace TSDynamicFoV.Core;

/// <summary>
/// Normalizes hotkey rebind semantics for the in-game settings listener.
/// </summary>
public static class HotkeyRebindHelper
{
    /// <summary>
    /// Resolves the proposed hotkey pair after a key press during the rebind listener.
    /// </summary>
    /// <param name="pressedKey">Key delivered by Input.inputString (or KeyCode.None if absent).</param>
    /// <param name="currentTargetKey">Current value of the field being rebound.</param>
    /// <param name="currentOtherKey">Current value of the sibling hotkey.</param>
    /// <param name="escapeKey">Key code representing Escape.</param>
    /// <param name="noneKey">Key code representing no key.</param>
    /// <param name="isDisallowedKey">Returns true for keys the game keeps for itself.</param>
    /// <param name="newTargetKey">Value to write back into the rebound entry.</param>
    /// <param name="newOtherKey">Value to write back into the sibling entry.</param>
    /// <param name="cancelled">True when the listener should close without changes.</param>
    /// <param name="accepted">True when a new key was accepted and should be persisted.</param>
    public static void ResolveRebind(
        int pressedKey,
        int currentTargetKey,
        int currentOtherKey,
        int escapeKey,
        int noneKey,
        System.Func<int, bool>? isDisallowedKey,
        out int newTargetKey,
        out int newOtherKey,
        out bool cancelled,
        out bool accepted)
    {
        // Outputs start as a no-change result, so each early return below leaves both keys as they
        // were and both flags false.
        newTargetKey = currentTargetKey;
        newOtherKey = currentOtherKey;
        cancelled = false;
        accepted = false;

        // No key this frame means the listener keeps waiting, neither cancelled nor accepted.
        if (pressedKey == noneKey)
        {
            return;
        }

        // Escape is tested before the disallowed predicate, so it always cancels even if the
        // predicate would reject it.
        if (pressedKey == escapeKey)
        {
            cancelled = true;
            return;
        }

        // A null predicate disallows nothing; a rejected key is ignored and the listener keeps
        // waiting.
        if (isDisallowedKey?.Invoke(pressedKey) == true)
        {
            return;
        }

        accepted = true;
        newTargetKey = pressedKey;

        // Swap semantics: if the sibling already used this key, free it up.
        if (currentOtherKey == pressedKey && currentOtherKey != noneKey)
        {
            // Example: target Home, sibling End, press End; the target becomes End and the sibling
            // takes Home, so the two never share a key. If the old target was the no-key value,
            // the sibling becomes no key.
            newOtherKey = currentTargetKey;
        }
    }
}
