/*
 * Records for a provisioning QR link with optional PNG, and progress updates.
 */
namespace SignalCpf.Core.Models;

public sealed record ProvisioningQr(string Url, byte[]? QrPng = null);

public sealed record ProvisioningProgress(ProvisioningProgressKind Kind, string? Message = null, ProvisioningQr? Qr = null);
