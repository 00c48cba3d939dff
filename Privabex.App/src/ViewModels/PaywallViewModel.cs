using BravelyAccount;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;
using Privabex.App.Onboarding;
using Privabex.App.Services;
using Privabex.App.Logging;

namespace Privabex.App.ViewModels;

/// <summary>
/// View model behind the paywall surfaces: the trial chooser, the plan
/// picker, the trial nudge and the expiry and final walls.
///
/// Purchase success is the one thing that unlocks a wall, because a paid
/// customer must always be able to get past their own paywall.
///
/// The plan picker's cards are resolved from the offer screens, and every
/// purchase goes through the shared <see cref="OfferPurchaseRunner"/>.
/// </summary>
public sealed class PaywallViewModel : ViewModelBase
{
	private readonly BravelyAccountService account;
	private readonly EntitlementService entitlements;
	private readonly SubscriptionService subscription;
	private readonly AnalyticsService analytics;
	private readonly OnboardingFlow flow;

	// Re-reads this computer's entitlement snapshot. It is injected rather
	// than reached for, so the trial states stay unit-testable; when it is
	// missing, the refresh is skipped.
	private readonly Func<Task<bool>>? refreshEntitlementSession;

	private MoneySurfaceKind _surface;
	private OffersOrigin _origin;
	private MoneySurfaceKind _chooserBehindOffers;
	private bool _isBusy;
	private string? _statusMessage;
	private string? _errorMessage;
	private OfferSlot? _busySlot;
	private bool _showActivation;
	private bool _tryNowAvailable;
	private bool _extensionAvailable;
	private TimeSpan _remaining;
	private TimeSpan _trialAge;

	private CancellationTokenSource? _activationCts;

	private ResolvedOfferScreens _offerScreens;
	private OfferCardSet _offerCards;
	private readonly HashSet<OfferSlot> _slotsViewed = new();

	/// <summary>
	/// Fires whenever the surface changes, so the host can swap the window
	/// presentation to match.
	/// </summary>
	public event Action? SurfaceChanged;

	public PaywallViewModel(
		BravelyAccountService account,
		EntitlementService entitlements,
		SubscriptionService subscription,
		AnalyticsService analytics,
		OnboardingFlow flow,
		MoneySurfaceKind surface,
		OffersOrigin? origin = null,
		string? initialStatus = null,
		Func<Task<bool>>? refreshEntitlementSession = null)
	{
		this.account = account;
		this.entitlements = entitlements;
		this.subscription = subscription;
		this.analytics = analytics;
		this.flow = flow;
		this.refreshEntitlementSession = refreshEntitlementSession;
		_surface = surface;
		_statusMessage = initialStatus;
		_offerScreens = account.OfferScreensNow();
		_offerCards = OfferCards.Build(_offerScreens);
		Theme = OfferTheme.For("privabex");

		// An explicit origin wins; otherwise it comes from the starting surface, and any surface
		// not listed counts as the Chooser origin.
		_origin = origin ?? surface switch
		{
			MoneySurfaceKind.ExpiryChooser => OffersOrigin.Expiry,
			MoneySurfaceKind.FinalWall => OffersOrigin.Final,
			MoneySurfaceKind.Nudge => OffersOrigin.Nudge,
			_ => OffersOrigin.Chooser,
		};
		// This is where Back returns: the expiry chooser when opened from it, the plain chooser
		// otherwise.
		_chooserBehindOffers = surface == MoneySurfaceKind.ExpiryChooser
			? MoneySurfaceKind.ExpiryChooser
			: MoneySurfaceKind.Chooser;

		// Only the plan picker records slot views at construction; choosers record them later
		// through ShowOffers.
		if (surface == MoneySurfaceKind.Offers)
		{
			EmitSlotViews();
		}

		SyncFromAccess(account.AccessState);
		// The screens read synchronously above are shown right away, and this resolve swaps in
		// newer ones when their source differs.
		_ = ResolveOfferScreensAsync();
	}

	/// <summary>The Quit action is always offered.</summary>
	public bool ShowQuit => true;

	/// <summary>The resolved offer screens.</summary>
	public ResolvedOfferScreens Screens => _offerScreens;

	/// <summary>The current card set with resolved slot pricing.</summary>
	public OfferCardSet Cards => _offerCards;

	public System.Collections.Generic.IReadOnlyList<OfferSlotCopy> Slots => OfferCardSet.Copies(_offerCards.Offers);

	/// <summary>The brand's resolved chrome for this session.</summary>
	public OfferTheme Theme { get; }

	public BravelyJourney Journey => account.Journey;

	// MARK: Chooser surface state

	public MoneySurfaceKind Surface
	{
		get => _surface;
		private set { if (SetField(ref _surface, value)) SurfaceChanged?.Invoke(); }
	}

	public OffersOrigin Origin => _origin;

	public bool TryNowAvailable
	{
		get => _tryNowAvailable;
		private set => SetField(ref _tryNowAvailable, value);
	}

	/// <summary>
	/// Whether the trial extension is still available for this account.
	/// </summary>
	public bool ExtensionAvailable
	{
		get => _extensionAvailable;
		private set => SetField(ref _extensionAvailable, value);
	}
	public TimeSpan Remaining
	{
		get => _remaining;
		private set => SetField(ref _remaining, value);
	}

	public TimeSpan TrialAge
	{
		get => _trialAge;
		private set => SetField(ref _trialAge, value);
	}
	public string? SignedInEmail => account.SignedInEmail;

	public bool IsBusy
	{
		get => _isBusy;
		private set => SetField(ref _isBusy, value);
	}

	public OfferSlot? BusySlot
	{
		get => _busySlot;
		private set => SetField(ref _busySlot, value);
	}

	public string? StatusMessage
	{
		get => _statusMessage;
		private set => SetField(ref _statusMessage, value);
	}

	public string? ErrorMessage
	{
		get => _errorMessage;
		private set => SetField(ref _errorMessage, value);
	}

	/// <summary>True while this window is the one taking the purchase.</summary>
	public bool Activating
	{
		get => _showActivation;
		private set => SetField(ref _showActivation, value);
	}

	/// <summary>
	/// Switches the surface in place to the plan picker and re-confirms
	/// access in the background.
	/// </summary>
	public void ShowOffers(OffersOrigin origin)
	{
		_origin = origin;
		// Only the Expiry origin returns to the expiry chooser; every other origin falls back to
		// the plain chooser.
		_chooserBehindOffers = origin == OffersOrigin.Expiry
			? MoneySurfaceKind.ExpiryChooser
			: MoneySurfaceKind.Chooser;
		OnPropertyChanged(nameof(Origin));
		EmitSlotViews();
		Surface = MoneySurfaceKind.Offers;

		// The surface switches first, so the confirmation is judged against the plan picker and
		// its new origin.
		_ = ConfirmOnOpenAsync();
	}

	/// <summary>
	/// Leaves the plan picker. An expired origin has nowhere to go back to;
	/// origins that return to the app unlock; any other origin goes back to
	/// the chooser behind the picker.
	/// </summary>
	public void Back()
	{
		// The Final origin has no way back; the user has to buy, restore or quit.
		if (_origin == OffersOrigin.Final)
		{
			return;
		}

		if (BackReturnsToTheApp(_origin))
		{
			Unlocked?.Invoke();
			return;
		}

		// Back also resets the origin, so a later purchase or confirmation is judged against the
		// chooser it returns to.
		_origin = _chooserBehindOffers == MoneySurfaceKind.ExpiryChooser
			? OffersOrigin.Expiry
			: OffersOrigin.Chooser;
		OnPropertyChanged(nameof(Origin));
		Surface = _chooserBehindOffers;
	}

	/// <summary>
	/// Continues with the trial and closes whichever surface is shown.
	/// </summary>
	public void KeepTrying()
	{
		Unlocked?.Invoke();
	}

	public void Quit()
	{
		QuitRequested?.Invoke();
	}

	private bool IsWallSurface => IsWall(_surface, _origin);

	/// <summary>
	/// Whether a surface/origin pair is a wall. For the plan picker the origin
	/// decides: it is a wall only when reached from one.
	/// </summary>
	public static bool IsWall(MoneySurfaceKind surface, OffersOrigin origin) => surface switch
	{
		MoneySurfaceKind.Chooser or MoneySurfaceKind.ExpiryChooser
			or MoneySurfaceKind.FinalWall => true,
		MoneySurfaceKind.Offers => origin is OffersOrigin.Chooser or OffersOrigin.Expiry
			or OffersOrigin.Final,
		_ => false,
	};

	/// <summary>
	/// Whether a confirmed access answer closes the surface. A purchase always
	/// does. A live trial closes a wall behind its own back, but on a trial
	/// surface it is no resolution, so that surface stays.
	/// </summary>
	public static bool ConfirmationDismisses(
		MoneySurfaceKind surface,
		OffersOrigin origin,
		AccessStateKind kind) => kind switch
		{
			AccessStateKind.Entitled => true,
			AccessStateKind.TrialActive => IsWall(surface, origin),
			_ => false,
		};

	/// <summary>
	/// Re-reads trial and entitlement access the moment the plan picker opens,
	/// so the surface reflects the confirmed state.
	/// </summary>
	public async Task ConfirmOnOpenAsync()
	{
		// Awaited, because a discarded task here swallows exceptions, and
		// ConfigureAwait(false) because the continuation marshals to the
		// dispatcher itself.
		try
		{
			var access = await account.GetAccessStateAsync(BravelyEntitlementReadKind.Confirmation)
				.ConfigureAwait(false);
			// Both the sync and the unlock run on the dispatcher, because the read above continued
			// off the UI thread.
			await UiDispatcher.InvokeAsync(() =>
			{
				SyncFromAccess(access);
				// A purchase unlocks any surface, but a live trial unlocks only a wall; a trial
				// nudge opened during a trial stays up.
				if (ConfirmationDismisses(_surface, _origin, access.Kind)) Unlocked?.Invoke();
			});
		}
		catch (Exception exception)
		{
			AppLog.Info("commerce", "Confirm-on-open read did not resolve: " + exception.Message);
		}
	}

	/// <summary>
	/// Awaits this computer's entitlement-snapshot refresh. A faulted refresh
	/// gets an operational-log line instead of passing unnoticed.
	/// </summary>
	private async Task RefreshEntitlementSessionAsync()
	{
		if (refreshEntitlementSession is null) return;
		try { await refreshEntitlementSession().ConfigureAwait(false); }
		catch (Exception exception)
		{
			AppLog.Warn("commerce", "Refreshing this computer's access after the grant faulted.", exception);
		}
	}

	/// <summary>
	/// Recomputes every trial reading from the given access state.
	/// </summary>
	public void SyncFromAccess(AccessState access)
	{
		TryNowAvailable = TrialChooserPolicy.TryNowAvailable(access);
		ExtensionAvailable = access.ExtensionAvailable;
		Remaining = access.Remaining(DateTimeOffset.UtcNow);
		// With no trial start time, the age is zero instead of null.
		TrialAge = account.Trial?.StartedAt is { } started
			? DateTimeOffset.UtcNow - started
			: TimeSpan.Zero;
	}

	// MARK: Trial actions

	/// <summary>
	/// The chooser's zero-friction trial start with the owner-scoped
	/// no_cc_24h key, then a re-read. Access unlocks; a locked read lands on
	/// the expiry chooser or the final wall.
	/// </summary>
	public async Task TryNowAsync()
	{
		if (_isBusy) return;
		IsBusy = true;
		ErrorMessage = null;
		try
		{
			// The key is scoped to the account id and falls back to "anon" when signed out, so
			// every anonymous start on this computer shares one key.
			var key = "privabex:no_cc_24h:" + (account.BravelyAccountId ?? "anon");
			var result = await account.StartTrialAsync(key).ConfigureAwait(false);
			var access = await account.GetAccessStateAsync(BravelyEntitlementReadKind.ActivationPoll)
				.ConfigureAwait(false);
			var kind = access.Kind;
			// The computer's snapshot is refreshed before the UI unlocks, so the app opens against
			// current access.
			if (kind is AccessStateKind.Entitled or AccessStateKind.TrialActive) await RefreshEntitlementSessionAsync().ConfigureAwait(false);
			await UiDispatcher.InvokeAsync(() =>
			{
				SyncFromAccess(access);
				switch (access.Kind)
				{
					case AccessStateKind.Entitled or AccessStateKind.TrialActive:
						Unlocked?.Invoke();
						break;
					case AccessStateKind.TrialExpired or AccessStateKind.Unentitled:
						// A locked read goes to the expiry chooser while an extension is still on
						// offer and to the final wall once it is not.
						Surface = access.ExtensionAvailable
							? MoneySurfaceKind.ExpiryChooser
							: MoneySurfaceKind.FinalWall;
						break;
					default:
						// A failed start on an already entitled account shows no error and leaves
						// the surface as it is.
						ErrorMessage = result.AlreadyEntitled
							? null
							: "We couldn't start that just now. Please try again.";
						break;
				}
			});
		}
		catch (Exception exception)
		{
			AppLog.Warn("commerce", "Starting the no-card trial failed.", exception);
			await UiDispatcher.InvokeAsync(() =>
			{
				ErrorMessage = "We couldn't start that just now. Please try again.";
			});
		}
		finally
		{
			await UiDispatcher.InvokeAsync(() => IsBusy = false);
		}
	}

	/// <summary>
	/// The expiry wall's extension card. How a refusal reads is decided by
	/// <see cref="TrialExtendInteraction"/>.
	/// </summary>
	public async Task ExtendAsync()
	{
		if (_isBusy) return;
		IsBusy = true;
		ErrorMessage = null;
		try
		{
			// Extension keys follow the same account-or-"anon" scoping as the trial start key.
			var key = "privabex:extend:" + (account.BravelyAccountId ?? "anon");
			var result = await account.ExtendTrialAsync(key).ConfigureAwait(false);
			var access = await account.GetAccessStateAsync(BravelyEntitlementReadKind.Extension)
				.ConfigureAwait(false);
			if (result.Extended
				|| access.Kind is AccessStateKind.Entitled or AccessStateKind.TrialActive)
			{
				await RefreshEntitlementSessionAsync().ConfigureAwait(false);
			}
			var presentation = TrialExtendInteraction.Resolve(result);
			await UiDispatcher.InvokeAsync(() =>
			{
				SyncFromAccess(access);
				if (result.Extended
					|| access.Kind is AccessStateKind.Entitled or AccessStateKind.TrialActive)
				{
					Unlocked?.Invoke();
					return;
				}
				ErrorMessage = presentation.ErrorMessage;
				// The final wall is shown only when the extension is refused and the read is
				// locked; an unknown or unreachable read keeps the current surface with the error
				// shown.
				if (!presentation.ExtensionAvailable
					&& access.Kind is AccessStateKind.TrialExpired or AccessStateKind.Unentitled)
				{
					Surface = MoneySurfaceKind.FinalWall;
				}
			});
		}
		catch (Exception exception)
		{
			AppLog.Warn("commerce", "Extending the no-card trial failed.", exception);
			// Passing no result and the exception lets TrialExtendInteraction word a thrown
			// failure the same way as a refusal.
			var failed = TrialExtendInteraction.Resolve(null, exception);
			await UiDispatcher.InvokeAsync(() =>
			{
				ErrorMessage = failed.ErrorMessage;
			});
		}
		finally
		{
			await UiDispatcher.InvokeAsync(() => IsBusy = false);
		}
	}

	/// <summary>Thin wrapper keeping the UI-facing plan-picker entry point stable.</summary>
	public Task BuySlotAsync(OfferSlotCopy copy) => BuyAsync(copy);

	/// <summary>
	/// The resolved card behind a copy entry: exact card match first, then a
	/// card for the copy's intended offer product, preferring the same card id.
	/// </summary>
	internal ResolvedOfferCard? CardFor(OfferSlotCopy copy) => CardFor(_offerCards, copy);

	/// <summary>
	/// With no exact match, the search covers the offer, final and nudge cards for the copy's
	/// product; a copy with a null or empty product finds nothing, and a card with the copy's own
	/// id wins ties.
	/// </summary>
	internal static ResolvedOfferCard? CardFor(OfferCardSet cards, OfferSlotCopy copy)
		=> cards.CardFor(copy)
		?? cards.Offers.Concat(cards.Final).Concat(cards.Nudge)
			.Where(card => copy.OfferProduct is { Length: > 0 } wanted
				&& card.Product.StoreId == wanted)
			.OrderByDescending(card => card.Id == copy.CardId)
			.FirstOrDefault();

	private async Task BuyAsync(OfferSlotCopy copy)
	{
		if (_isBusy) return;
		// A copy that resolves to no card is ignored without a message, and so is a tap while
		// another action is busy.
		if (CardFor(copy) is not { } card) return;
		if (!account.IsSignedIn)
		{
			StatusMessage = "Please sign in first.";
			return;
		}

		var slot = card.Slot;
		var slotWire = slot.WireValue();
		var plan = card.Product.StoreId;
		IsBusy = true;
		BusySlot = slot;
		ErrorMessage = null;
		StatusMessage = "Opening checkout…";
		analytics.Track("checkout_started", new Dictionary<string, object>
		{
			["slot"] = slotWire,
			["offer_slot"] = slotWire,
			["plan"] = plan,
			["surface"] = SurfaceName(),
		});
		const string Category = "commerce";
		AppLog.Info(Category,
			$"Checkout started: plan={plan} card={card.Id} setup={account.Journey.OfferSetupContext.GetValueOrDefault("offer_setup") ?? "builtin"} surface={SurfaceName()}");

		// Starting a purchase cancels any activation wait still running from an earlier one, so at
		// most one run owns _activationCts and the overlay at a time.
		_activationCts?.Cancel();
		var cts = new CancellationTokenSource();
		_activationCts = cts;
		var ct = cts.Token;

		// Remembers whether the system browser refused the checkout URL, so the
		// failure line can say so.
		bool browserFailed = false;
		var runner = new OfferPurchaseRunner(
			account.Manager,
			(uri, _) =>
			{
				if (!account.OpenInBrowser(uri.ToString()))
				{
					// The flag is set before throwing, so the failure log can tell a refused
					// browser ("open_url") from a failed checkout session.
					browserFailed = true;
					throw new InvalidOperationException("The system browser did not open.");
				}
				return Task.CompletedTask;
			});

		runner.CheckoutOpened += (_, _) => UiDispatcher.Post(() =>
		{
			// A checkout superseded by a newer purchase or cancelled by
			// ContinueActivationInBackground must not raise the overlay again, so only the token
			// source that is still current may act.
			if (_activationCts != cts) return;
			// The progress line would contradict the activation overlay, so it
			// is cleared once checkout opens.
			StatusMessage = null;
			Activating = true;
		});

		try
		{
			OfferPurchaseOutcome outcome;
			try
			{
				outcome = await runner.RunAsync(card, ct);
			}
			catch (OperationCanceledException)
			{
				StatusMessage = null;
				return;
			}

			if (outcome is OfferPurchaseOutcome.Failed failed)
			{
				FailureLog.Checkout(new Dictionary<string, object?>
				{
					["step"] = browserFailed ? "open_url" : "session_create",
					["plan"] = plan,
					["reason"] = failed.Reason.ToString(),
					["endpoint"] = "/api/checkout/sessions",
				});

				StatusMessage = browserFailed
					? "Couldn't open your browser. Please try again."
					: "Checkout is unavailable right now. Please try again.";
				analytics.Track("checkout_failed", new Dictionary<string, object>
				{
					["slot"] = slotWire,
					["plan"] = plan,
				});
				return;
			}

			// A cancellation that lands after RunAsync returned still counts, so an overlay the
			// user dismissed does not unlock the app or fire activation analytics.
			if (ct.IsCancellationRequested) return;

			// Purchased is the only non-cancellation outcome that unlocks.
			var activated = outcome is OfferPurchaseOutcome.Purchased;
			if (activated)
			{
				AppLog.Info("commerce", $"Checkout completed: plan={plan} outcome=purchased");
				await RefreshEntitlementSessionAsync().ConfigureAwait(false);
			}
			else
			{
				AppLog.Info("commerce", $"Checkout still pending when the activation poll ran out: plan={plan}");
			}
			await UiDispatcher.InvokeAsync(async () =>
			{
				if (activated)
				{
					await account.RefreshIsProAsync();
					await entitlements.RefreshAsync();
				}

				Activating = false;
				// A pending outcome can still unlock when the refreshed account state already
				// shows the purchase landed; otherwise the user is left with the Sync purchases
				// hint.
				if (activated || PurchaseActivationRule.PurchaseLanded(account.AccessState.Kind))
				{
					analytics.Track("subscription_activated", new Dictionary<string, object>
					{
						["slot"] = slotWire,
						["offer_slot"] = slotWire,
						["plan"] = plan,
					});
					Unlocked?.Invoke();
					return;
				}

				StatusMessage = "Your purchase is being processed. We'll verify it shortly — tap Sync purchases in a moment.";
			});
		}
		finally
		{
			await UiDispatcher.InvokeAsync(() =>
			{
				// Clears the overlay and the token only when this run still owns them; a newer
				// purchase that replaced _activationCts keeps its own overlay.
				if (_activationCts == cts)
				{
					Activating = false;
					_activationCts = null;
				}

				IsBusy = false;
				BusySlot = null;
			});
			// Disposed only after the dispatcher work above, because that work compares against
			// cts and the checkout-opened handler may still be queued.
			cts.Dispose();
		}
	}

	/// <summary>
	/// The activation wait can still be running when the user leaves the
	/// overlay. Cancel that wait, clear the overlay, and leave a recovery line
	/// behind.
	/// </summary>
	public void ContinueActivationInBackground()
	{
		_activationCts?.Cancel();
		// The overlay is cleared right away, and the cancelled run then exits through its
		// cancellation check without unlocking.
		Activating = false;
		analytics.Track("checkout_activation_failed", new Dictionary<string, object>
		{
			["recoverable"] = true,
			["surface"] = "activation_overlay_dismissed",
		});
		StatusMessage = "No problem — finish checkout in your browser anytime, then tap Sync purchases. We'll unlock automatically once your purchase lands.";
	}

	public async Task RestoreAsync()
	{
		// Unlike the trial and buy actions, restore does not check IsBusy, so it can run alongside
		// another action.
		IsBusy = true;
		StatusMessage = "Restoring your purchase…";
		try
		{
			await account.RefreshIsProAsync();
			await entitlements.RefreshAsync();

			var access = await account.GetAccessStateAsync(BravelyEntitlementReadKind.Confirmation)
				.ConfigureAwait(false);

			await UiDispatcher.InvokeAsync(() =>
			{
				SyncFromAccess(access);
				// The unlock depends on the subscription service after the refreshes, and the
				// access kind only picks which message is shown.
				if (subscription.IsUnlocked)
				{
					analytics.Track("subscription_restored", null);
					Unlocked?.Invoke();
				}
				else
				{
					// Unknown and unreachable reads say the state could not be confirmed, so the
					// user is not told a live purchase is missing.
					StatusMessage = access.Kind is AccessStateKind.Unknown or AccessStateKind.ReconnectRequired
						? "We can't confirm your purchases right now. Try again in a moment."
						: "No active purchase found on this account.";
				}
			});
		}
		finally
		{
			// Reset after ConfigureAwait(false) and outside the dispatcher, unlike the other
			// actions that reset IsBusy through UiDispatcher.
			IsBusy = false;
		}
	}

	/// <summary>
	/// Route the locked user to the shell's sign-in affordance. The wall stays
	/// up while they do — if the new account is entitled, unlock follows.
	/// </summary>
	public async Task SwitchAccountAsync()
	{
		IsBusy = true;
		try
		{
			await UiDispatcher.InvokeAsync(() => SwitchAccountRequested?.Invoke());
		}
		finally
		{
			IsBusy = false;
		}
	}

	public event Action? Unlocked;

	/// Whether Back from the plan picker returns to the running app.
	public static bool BackReturnsToTheApp(OffersOrigin origin) => origin switch
	{
		OffersOrigin.Nudge or OffersOrigin.InApp or OffersOrigin.Chip => true,
		_ => false,
	};

	/// <summary>
	/// Raised when the user asks to switch accounts.
	/// </summary>
	public event Action? SwitchAccountRequested;

	/// <summary>
	/// Raised when the user asks to quit.
	/// </summary>
	public event Action? QuitRequested;

	/// <summary>
	/// Emits one view impression per offer slot, so repeated chooser/wall
	/// toggles don't flood product analytics.
	/// </summary>
	private void EmitSlotViews()
	{
		if (flow is null) return;
		foreach (var card in _offerCards.Offers)
		{
			// HashSet.Add returns false for a slot already seen, so each slot is recorded once per
			// view model, even after the cards are rebuilt.
			if (_slotsViewed.Add(card.Slot))
			{
				account.Journey.EmitSlotViewed(card);
			}
		}
	}

	/// <summary>
	/// Resolves the offer screens off the UI thread and swaps them in when
	/// their source changed; see <see cref="UseOfferScreens"/>.
	/// </summary>
	internal async Task ResolveOfferScreensAsync()
	{
		var screens = await account.OfferScreensAsync().ConfigureAwait(false);
		await UiDispatcher.InvokeAsync(() =>
		{
			// A result from the same source as the screens already shown is dropped, which avoids
			// rebuilding the cards and re-raising property changes for nothing.
			if (screens.Source == _offerScreens.Source) return;
			UseOfferScreens(screens);
		}).ConfigureAwait(false);
	}

	internal void UseOfferScreens(ResolvedOfferScreens screens)
	{
		ArgumentNullException.ThrowIfNull(screens);
		// The cards are always rebuilt from the new screens, so Screens, Cards and Slots never
		// describe different sources.
		_offerScreens = screens;
		_offerCards = OfferCards.Build(screens);
		OnPropertyChanged(nameof(Screens));
		OnPropertyChanged(nameof(Cards));
		OnPropertyChanged(nameof(Slots));
	}

	private string SurfaceName() => _surface switch
	{
		MoneySurfaceKind.Offers => "offers_page",
		MoneySurfaceKind.Nudge => "trial_nudge",
		MoneySurfaceKind.ExpiryChooser => "trial_expiry",
		MoneySurfaceKind.FinalWall => "final_paywall",
		_ => "trial_chooser",
	};
}
