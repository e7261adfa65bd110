namespace TorraZo.App.CiHeadless;

/// <summary>
/// Launch options parsed from the <c>--ci-headless</c> command line.
///
/// <para>The <see cref="Email"/> and <see cref="ActivationCode"/> are read
/// from CLI args, falling back to the <c>WOV_CI_EMAIL</c> and
/// <c>WOV_CI_ACTIVATION_CODE</c> environment variables.</para>
///
/// <para>The <see cref="BackendUrl"/> and <see cref="MacAddress"/> are
/// <see langword="null"/> when not supplied on the command line.</para>
/// </summary>
public sealed record CiHeadlessOptions(
    string Email,
    string ActivationCode,
    string? BackendUrl,
    string? MacAddress);
