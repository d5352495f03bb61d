/*
 * Delegate signatures for the card-swiped, error and result events, each taking a sender and its
 * event arguments.
 */
namespace Telbebex.Pc2Pos.Infrastructure
{
    public delegate void CardSwipedDelegate(object sender, CardSwipedEventArgs e);

    public delegate void ErrorReceivedDelegate(object sender, ErrorReceivedEventArgs e);

    public delegate void PosResultReceivedDelegate(object sender, PosResultEventArgs e);
}
