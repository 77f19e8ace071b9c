/*
 * Two reasons a message may be resent: a delay or a sequence hole.
 */
namespace Lidgren.Network
{
	internal enum MessageResendReason
	{
		Delay,
		HoleInSequence
	}
}
