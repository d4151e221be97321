/*
 * Wraps the list of folders that can be imported as games.
 */
using System.Collections.Generic;

namespace Ixneria.Core;

public sealed record GameFolders(List<string> Folders);
