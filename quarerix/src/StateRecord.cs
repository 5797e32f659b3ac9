/*
 * Mutable holder for an active flag, a text label and an optional expiry time, each read and
 * written through its own get and set method; nothing here compares the expiry with the clock.
 */
using System;

internal sealed class StateRecord
{
    private bool isActive;
    private string label;
    private DateTime? expiry;

    internal StateRecord(bool active, string text, DateTime? expiresAt = null)
    {
        SetIsActive(active);
        SetLabel(text);
        SetExpiry(expiresAt);
    }

    internal bool IsActive()
    {
        return isActive;
    }

    internal void SetIsActive(bool active)
    {
        isActive = active;
    }

    internal string GetLabel()
    {
        return label;
    }

    internal void SetLabel(string text)
    {
        label = text;
    }

    internal DateTime? GetExpiry()
    {
        return expiry;
    }

    internal void SetExpiry(DateTime? expiresAt)
    {
        expiry = expiresAt;
    }
}
