/*
 * A source of game files on the local network that a LibraryClient may be given; the hub clears
 * it when a server is disabled.
 */
namespace Ixneria.Core;

public interface ILanSource;
