/*
 * Holds an optional user and an optional partner profile, stored together.
 */
namespace Fortune.Core;

public sealed record Profiles(Profile? User = null, Profile? Partner = null);
