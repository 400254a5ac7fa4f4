/*
 * Update state naming an available version; as a record it compares by value.
 */
using System;

namespace RALBENOR.Data.Models;

public sealed record UpdateAvailableState(string Version) : UpdateState;
