using System;
using EczaneOtcFiyat.Shared.Accounts;

namespace EczaneOtcFiyat.Shared.Registration;

/// <summary>
/// Message carries the text for both success and failure; callers branch on Success.
/// </summary>
public sealed partial class RegisterAccountResponse;

public sealed partial class PharmacyAccountSummaryDto;
