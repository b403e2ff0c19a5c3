/*
 * Runs the grid's list behaviour for any rule type through delegates the owning view supplies.
 * Reading, saving, toggling and opening the editor all go through them. The constructor sets the
 * buttons' enabled state from the session's Full access and loads the grid at once. Toggle changes
 * and saves the selected row, then reloads the grid. New and Edit only call the owner's edit
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Dormetor.Domain;

namespace Dormetor.Admin
{
    /// <summary>
    /// The list-view boilerplate: refresh the grid, a Full-gated enabled-toggle with
    /// optional confirmation and a selection check, and New/Edit buttons that ask the
    /// owner to open the edit form.
    /// </summary>
    internal sealed class RulesListHelper<T> where T : class
    {
        private readonly DataGrid _grid;
        private readonly FeatureKey _feature;
        private readonly string _noun;
        private readonly Func<IEnumerable<T>> _getAll;
        private readonly Action<T> _save;
        private readonly Func<T, T> _toggle;
        private readonly Action<T?> _raiseEdit;
        private readonly Func<T, string>? _confirmMessage;

        public RulesListHelper(
            DataGrid grid,
            Button newButton,
            Button toggleButton,
            FeatureKey feature,
            string noun,
            Func<IEnumerable<T>> getAll,
            Action<T> save,
            Func<T, T> toggle,
            Action<T?> raiseEdit,
            Func<T, string>? confirmMessage = null)
        {
            _grid = grid;
            _feature = feature;
            _noun = noun;
            _getAll = getAll;
            _save = save;
            _toggle = toggle;
            _raiseEdit = raiseEdit;
            _confirmMessage = confirmMessage;

            // Only New and Toggle depend on Full access; Edit stays usable, so users without Full
            // access can still open an existing row.
            bool full = AdminSession.HasFull(feature);
            newButton.IsEnabled = full;
            toggleButton.IsEnabled = full;
            Refresh();
        }

        public void Refresh()
        {
            try
            {
                // If loading throws, the message is shown and the grid keeps its previous
                // ItemsSource.
                _grid.ItemsSource = _getAll();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "DORMETOR Admin");
            }
        }

        public void New() => _raiseEdit(null);

        public void Edit()
        {
            // A null selection, or an item that is not a T, fails this pattern and gets the
            // prompt.
            if (_grid.SelectedItem is not T row)
            {
                MessageBox.Show($"Select a {_noun} first.", "DORMETOR Admin");
                return;
            }

            _raiseEdit(row);
        }

        public void Toggle()
        {
            // Access is checked again at click time, not just through the button's enabled state
            // set at construction.
            if (!AdminSession.RequireFull(_feature))
            {
                return;
            }

            if (_grid.SelectedItem is not T row)
            {
                MessageBox.Show($"Select a {_noun} first.", "DORMETOR Admin");
                return;
            }

            // Confirmation happens only when a confirmMessage delegate was given; callers that
            // omit it toggle without asking.
            if (_confirmMessage is not null)
            {
                var confirm = MessageBox.Show(
                    _confirmMessage(row),
                    "DORMETOR Admin",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Warning);
                if (confirm != MessageBoxResult.OK)
                {
                    return;
                }
            }

            try
            {
                // The toggle delegate returns the changed item and the save delegate persists it.
                // On failure the method returns early, so the grid is not refreshed and still
                // shows the old state.
                _save(_toggle(row));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "DORMETOR Admin");
                return;
            }

            Refresh();
        }
    }
}
