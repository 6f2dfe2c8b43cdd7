/*
 * Declares two transport contracts: an action-named SMS auth call and a cancellable vision call.
 */
namespace StudyGuard
{
    public interface ISmsAuthTransport { SmsAuthReply Call(string action, SmsAuthRequest request); }

    public interface IVisionTransport { VisionReply Call(VisionCall call, System.Threading.CancellationToken cancellation); }
}
