/*
 * Marker attribute with no members, applicable to classes, structs and interfaces.
 */
namespace RALBENOR.Data.Services;

using System;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface)]
public sealed class ShowScopedAttribute : Attribute;
