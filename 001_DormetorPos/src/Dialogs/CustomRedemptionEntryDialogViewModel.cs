using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using RetailHero.POS.Core.Shared.BaseClasses;
using Dormetor.Domain;

namespace Dormetor.Pos.Dialogs
{
    /// <summary>Dialog VM for collecting a custom-point redemption. Manager picks
    /// where the redemption value applies (a specific item, an entire line, or the whole
    /// transaction) and types the dollar amount + points. Raw point count + dollar typing
    /// — no rate lookup, no cap.</summary>
    public sealed class CustomRedemptionEntryDialogViewModel : RHDialogViewModelBase
    {
        /// <summary>
        /// Radio-backed scope flags: at most one is true, but all three can be false, and OK
        /// rejects that state.
        /// </summary>
        private string _customerSummary;
        private string _valueToCoverText = string.Empty;
        private string _pointsToUseText = string.Empty;
        private CartLineOption _selectedItem;
        private bool _isSelectedItemScope;
        private bool _isEntireQuantityScope;
        private bool _isTransactionScope;
        private string _validationMessage;

        public string CustomerSummary
        {
            get { return _customerSummary; }
            set { _customerSummary = value; NotifyPropertyChanged(nameof(CustomerSummary)); }
        }

        /// <summary>The item in the cart this redemption targets (for item/entire-quantity
        /// scope). Choosing an item auto-switches to "Selected item" scope and
        /// prefills the dollar value with the item's unit price.</summary>
        public CartLineOption SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                // The reference check stops a re-pick of the same item from resetting the scope
                // and overwriting a dollar value the manager already edited.
                if (ReferenceEquals(_selectedItem, value)) { return; }
                _selectedItem = value;
                NotifyPropertyChanged(nameof(SelectedItem));
                NotifyPropertyChanged(nameof(HasSelectedItem));
                NotifyPropertyChanged(nameof(SelectedItemRadioLabel));
                NotifyPropertyChanged(nameof(IsItemPickerVisible));
                NotifyPropertyChanged(nameof(IsEntireQuantityOptionVisible));
                // Clearing the item (null) leaves the current scope and dollar value as they were.
                if (value != null)
                {
                    // The fields are set directly so all three scopes change together, then
                    // NotifyScopeChanged raises all three at once.
                    _isSelectedItemScope = true;
                    _isEntireQuantityScope = false;
                    _isTransactionScope = false;
                    NotifyScopeChanged();
                    // Prefill example: a unit price of 4.5 becomes "4.50".
                    ValueToCoverText = value.UnitPrice.ToString("0.00");
                }
            }
        }

        /// <summary>True once an item has actually been chosen (drives the picker's visibility).</summary>
        public bool HasSelectedItem => SelectedItem != null;

        /// <summary>Label of the item-scope radio option: "Selected item" once an item is
        /// picked, otherwise "Select an item".</summary>
        public string SelectedItemRadioLabel => HasSelectedItem ? "Selected item" : "Select an item";

        /// <summary>True until an item is chosen — the picker collapses once one's been picked,
        /// so the radio list stays compact.</summary>
        public bool IsItemPickerVisible => !HasSelectedItem;

        /// <summary>The entire-quantity option is only shown once a chosen item has a
        /// quantity above 1.</summary>
        public bool IsEntireQuantityOptionVisible => SelectedItem != null && SelectedItem.Quantity > 1;

        public bool IsSelectedItemScope
        {
            get { return _isSelectedItemScope; }
            set
            {
                // Radio buttons also push false to the option being left; this early return stops
                // that from notifying twice or rewriting the value.
                if (_isSelectedItemScope == value) { return; }
                _isSelectedItemScope = value;
                // Only a true value clears the other scopes and reprices. Setting false alone can
                // leave all three false.
                if (value)
                {
                    _isEntireQuantityScope = false;
                    _isTransactionScope = false;
                    if (SelectedItem != null) { ValueToCoverText = SelectedItem.UnitPrice.ToString("0.00"); }
                }
                NotifyScopeChanged();
            }
        }

        public bool IsEntireQuantityScope
        {
            get { return _isEntireQuantityScope; }
            set
            {
                if (_isEntireQuantityScope == value) { return; }
                _isEntireQuantityScope = value;
                if (value)
                {
                    _isSelectedItemScope = false;
                    _isTransactionScope = false;
                    // Whole-line scope prefills the line's ExtendedPrice rather than its unit
                    // price.
                    if (SelectedItem != null) { ValueToCoverText = SelectedItem.ExtendedPrice.ToString("0.00"); }
                }
                NotifyScopeChanged();
            }
        }

        public bool IsTransactionScope
        {
            get { return _isTransactionScope; }
            set
            {
                if (_isTransactionScope == value) { return; }
                _isTransactionScope = value;
                // Transaction scope leaves ValueToCoverText untouched, so it keeps the last
                // prefilled item price until the manager edits it.
                if (value)
                {
                    _isSelectedItemScope = false;
                    _isEntireQuantityScope = false;
                }
                NotifyScopeChanged();
            }
        }

        private void NotifyScopeChanged()
        {
            NotifyPropertyChanged(nameof(IsSelectedItemScope));
            NotifyPropertyChanged(nameof(IsEntireQuantityScope));
            NotifyPropertyChanged(nameof(IsTransactionScope));
        }

        public string ValueToCoverText
        {
            get { return _valueToCoverText; }
            set { _valueToCoverText = value; NotifyPropertyChanged(nameof(ValueToCoverText)); }
        }

        public string PointsToUseText
        {
            get { return _pointsToUseText; }
            set { _pointsToUseText = value; NotifyPropertyChanged(nameof(PointsToUseText)); }
        }

        public string ValidationMessage
        {
            get { return _validationMessage; }
            private set { _validationMessage = value; NotifyPropertyChanged(nameof(ValidationMessage)); }
        }

        public void Initialize(IReadOnlyList<CartLineOption> cartLines, CartLineOption preselected)
        {
            // Cleared first so a reused view model does not keep lines from an earlier cart.
            CartLines.Clear();
            foreach (CartLineOption line in cartLines) { CartLines.Add(line); }
            if (preselected != null)
            {
                // Matching by ProductId picks the instance held in CartLines, so the picker shows
                // it as selected. With no match, the caller's object is used as is.
                SelectedItem = CartLines.FirstOrDefault(l => l.ProductId == preselected.ProductId) ?? preselected;
            }
        }

        /// <summary>Validates the entries and closes the dialog as accepted only when
        /// they are all valid.</summary>
        protected override void OnExecuteOkCommand(object parameter)
        {
            if (!IsSelectedItemScope && !IsEntireQuantityScope && !IsTransactionScope)
            {
                ValidationMessage = "Choose where the redemption applies.";
                return;
            }
            // The chosen item only matters for the two item-specific scopes — the transaction
            // scope ignores SelectedItem entirely and just needs the value + point amount.
            if ((IsSelectedItemScope || IsEntireQuantityScope) && SelectedItem == null)
            {
                ValidationMessage = "Select an item first.";
                return;
            }
            // Parsed with the current culture. Blank text, "0" and negatives all fail here.
            if (!decimal.TryParse(ValueToCoverText, out decimal value) || value <= 0)
            {
                ValidationMessage = "Enter a valid dollar value greater than zero.";
                return;
            }
            // Points must be a whole positive number, so "1.5" or text beyond the int range fails.
            if (!int.TryParse(PointsToUseText, out int points) || points <= 0)
            {
                ValidationMessage = "Enter a valid points amount greater than zero.";
                return;
            }
            ValidationMessage = null;
            Close(true);
        }

        protected override void OnExecuteCancelCommand(object parameter)
        {
            Close(false);
        }

        /// <summary>Call only after OK was accepted (value and points are then valid and
        /// greater than zero).</summary>
        public CustomRedemptionRequest BuildRequest()
        {
            // With no scope set this would fall through to Item. The OK validation keeps
            // that path unreachable.
            CustomRedemptionScope scope = IsEntireQuantityScope ? CustomRedemptionScope.EntireQuantity
                : IsTransactionScope ? CustomRedemptionScope.Transaction
                : CustomRedemptionScope.Item;
            // Parse throws on any text that OK's TryParse would reject, hence the rule to call
            // this only after OK.
            decimal value = decimal.Parse(ValueToCoverText);
            int pointsToUse = int.Parse(PointsToUseText);
            // Transaction scope has no true item, so its item identity fields stay blank
            // rather than reusing whatever SelectedItem happens to be.
            if (scope == CustomRedemptionScope.Transaction)
            {
                return new CustomRedemptionRequest(scope, value, pointsToUse, null, null, 0);
            }
            decimal quantity = scope == CustomRedemptionScope.EntireQuantity
                ? SelectedItem.Quantity
                : 1m;
            return new CustomRedemptionRequest(
                scope,
                value,
                pointsToUse,
                SelectedItem.ProductId,
                SelectedItem.Description,
                quantity);
        }

        /// <summary>The cart lines offered in the item picker.</summary>
        public ObservableCollection<CartLineOption> CartLines { get; } = new ObservableCollection<CartLineOption>();
    }
}
