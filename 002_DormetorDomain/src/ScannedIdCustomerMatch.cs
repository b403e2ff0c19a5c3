using System;

namespace Dormetor.Domain;

public static class ScannedIdCustomerMatch
{
    /// <summary>
    /// Pure decision: what to do with a just-scanned ID given the loaded
    /// account, its document on file, and the scanned ID holder's existing
    /// link to any account (if any).
    /// <para>No account case (<paramref name="currentAccount"/> null/whitespace):
    /// sign up with the scanned ID, or attach the holder if it's already linked
    /// to some account.</para>
    /// <para>Active-account case: given a holder, compare its account to the
    /// current one; with no holder and the account already carrying a
    /// document, reject the scan; otherwise compare last names.</para>
    /// </summary>
    public static ScannedIdAction Decide(
        string? currentAccount,
        string? currentLastName,
        string? currentDocumentKey,
        string? holderAccount,
        string? scannedLastName)
    {
        // With no loaded account the current name and document are ignored; only whether the ID
        // holder is linked matters.
        if (string.IsNullOrWhiteSpace(currentAccount))
        {
            return string.IsNullOrWhiteSpace(holderAccount)
                ? ScannedIdAction.SignUp
                : ScannedIdAction.AttachHolder;
        }

        // An existing holder link decides the result before the document on file or last names are
        // looked at.
        if (!string.IsNullOrWhiteSpace(holderAccount))
        {
            // Account keys compare case-insensitively, so "ab12" and "AB12" count as the same
            // account.
            return string.Equals(holderAccount, currentAccount, StringComparison.OrdinalIgnoreCase)
                ? ScannedIdAction.AlreadyLinked
                : ScannedIdAction.BelongsToOther;
        }

        // No holder on this scan's ID, but the loaded account already
        // carries a document on its record.
        if (!string.IsNullOrWhiteSpace(currentDocumentKey))
        {
            // Checked before last names, so a matching name never links a second document to an
            // account that already has one.
            return ScannedIdAction.CurrentHasDifferentId;
        }

        // Same last name (blank counts as a mismatch) links directly;
        // a different last name asks first.
        return string.Equals(currentLastName?.Trim(), scannedLastName?.Trim(), StringComparison.OrdinalIgnoreCase)
               && !string.IsNullOrWhiteSpace(scannedLastName)
            ? ScannedIdAction.LinkToCurrent
            : ScannedIdAction.ConfirmLinkToCurrent;
    }
}
