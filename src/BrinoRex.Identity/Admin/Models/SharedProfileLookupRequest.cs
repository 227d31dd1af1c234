/*
 * Wraps a mutable list of user ids to look up profiles for.
 */
using System.Collections.Generic;

namespace BrinoRex.Identity.Admin.Models;

public record SharedProfileLookupRequest(List<string> UserIds);
