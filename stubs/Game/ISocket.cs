// Stands in for the game's ISocket: a peer's connection, which names the host at its other end.
public interface ISocket
{
    string GetHostName();
}
