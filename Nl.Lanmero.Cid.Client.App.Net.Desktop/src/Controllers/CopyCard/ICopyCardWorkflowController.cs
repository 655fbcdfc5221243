/*
 * Contract for the copy-card workflow as four asynchronous steps, each paired with a succeeded and
 * a failed event. The returned Tasks carry no result, so outcomes reach callers only through those
 * events. Every step after StartCopyAsync also takes a sessionId, which StartCopyAsync itself does
 * not receive.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers.CopyCard
{
    using System.Threading.Tasks;

    public interface ICopyCardWorkflowController
    {
        event StartCopySucceededEventHandler StartCopySucceeded;
	    event StartCopyFailedEventHandler StartCopyFailed;
        event ContinueCopySucceededEventHandler ContinueCopySucceeded;
        event ContinueCopyFailedEventHandler ContinueCopyFailed;
        event GenerateSucceededEventHandler GenerateSucceeded;
        event GenerateFailedEventHandler GenerateFailed;
        event StartPersonalisationSucceededEventHandler StartPersonalisationSucceeded;
        event StartPersonalisationFailedEventHandler StartPersonalisationFailed;

        Task StartCopyAsync(string userId, string authorisationCode);

        Task ContinueCopyAsync(string userId, string sessionId, string proofOfOwnership);

        Task GenerateAsync(string userId,
            string sessionId,
            string pin);

        Task StartPersonalisationAsync(string userId, string sessionId);
    }
}
