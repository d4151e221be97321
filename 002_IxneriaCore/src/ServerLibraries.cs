/*
 * Lists the server's library roots; source roots are optional and default to null.
 */
using System.Collections.Generic;

namespace Ixneria.Core;

public sealed record ServerLibraries(List<string> LibraryRoots, List<string>? SourceRoots = null);
