/*
 * Pairs one found hook with the package it was read from.
 */
namespace Hive.IsvXRay.Core;

public sealed record HookHit(PackageInfo Package, Hook Hook);
