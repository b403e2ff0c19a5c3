/*
 * Totals from one submission run: how many were submitted, how many failed, and a message.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dormetor.Domain;

namespace Dormetor.Admin
{
    public sealed record TalrizoEaivSubmissionResult(int Submitted, int Failed, string Message);
}
