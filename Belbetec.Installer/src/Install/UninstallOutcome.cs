/*
 * Carries the status of an uninstall together with an optional warning that defaults to null.
 */
using Belbetec.Installer.Model;
using Belbetec.Installer.Net;
using Belbetec.Installer.Platform;
using Belbetec.Installer.Security;

namespace Belbetec.Installer.Install;

public sealed record UninstallOutcome(UninstallStatus Status, string? Warning = null);
