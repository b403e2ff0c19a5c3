/*
 * Seven outcomes for handling a scanned ID; SignUp is the zero default.
 */
namespace Dormetor.Domain;

public enum ScannedIdAction
{
    SignUp,
    AttachHolder,
    AlreadyLinked,
    BelongsToOther,
    CurrentHasDifferentId,
    LinkToCurrent,
    ConfirmLinkToCurrent,
}
