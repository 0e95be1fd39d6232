/*
 * Edits the items of the selected key through RedisDetailService in the selected database.
 * Choosing an item copies it into EditName, EditValue and EditScore. The inline commands then run
 * through Run, act on that item by its raw bytes or list index, and reload the key from its first
 * page. The add and TTL popups go through RunPopup instead: inputs are read on the UI thread,
 * server calls run on a BackgroundWorker, and the outcome returns as a coloured message.
 * InitItemCommands must run before binding, since the commands start null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Text.Json;
using System.Windows.Input;
using RedisAssistant.Commands;
using RedisAssistant.CustomControls.Popup;
using RedisAssistant.Models;

namespace RedisAssistant.ViewModels
{
    /// <summary>
    /// Adding, editing and deleting the items of the shown key.
    /// </summary>
    public partial class ServerTabViewModel
    {
        /// <summary>
        /// Colours of the popup message: green for success, red for a refusal or an exception.
        /// </summary>
        private const string SuccessColor = "#62B543";
        private const string ErrorColor = "#CE4450";
        /// <summary>
        /// Typed as object because it can hold any of the item row types; the switches below choose
        /// the action by its runtime type.
        /// </summary>
        private object _selectedItem;
        private string _editName = string.Empty;
        private string _editValue = string.Empty;
        private double _editScore;

        public AddListItemViewModel AddListItemViewModel { get; } = new AddListItemViewModel();
        public AddSetItemViewModel AddSetItemViewModel { get; } = new AddSetItemViewModel();
        public AddZSetItemViewModel AddZSetItemViewModel { get; } = new AddZSetItemViewModel();
        public AddStreamItemViewModel AddStreamItemViewModel { get; } = new AddStreamItemViewModel();
        public SetTtlViewModel SetTtlViewModel { get; } = new SetTtlViewModel();

        public ICommand AddListItemCommand { get; private set; }
        public ICommand AddSetItemCommand { get; private set; }
        public ICommand AddZSetItemCommand { get; private set; }
        public ICommand AddStreamItemCommand { get; private set; }
        public ICommand SetTtlCommand { get; private set; }
        public ICommand SaveStringCommand { get; private set; }
        public ICommand AddHashFieldCommand { get; private set; }
        public ICommand SaveItemCommand { get; private set; }
        public ICommand RenameHashFieldCommand { get; private set; }
        public ICommand ModifyScoreCommand { get; private set; }
        public ICommand DeleteItemCommand { get; private set; }

        private void InitItemCommands()
        {
            // The popup commands call their method directly, because RunPopup moves the work off
            // the UI thread itself; the inline commands go through Run.
            AddListItemCommand = new RelayCommand(_ => AddListItem());
            AddSetItemCommand = new RelayCommand(_ => AddSetItem());
            AddZSetItemCommand = new RelayCommand(_ => AddZSetItem());
            AddStreamItemCommand = new RelayCommand(_ => AddStreamItem());
            SetTtlCommand = new RelayCommand(_ => SetTtl());
            SaveStringCommand = new RelayCommand(_ => Run(SaveString));
            AddHashFieldCommand = new RelayCommand(_ => Run(AddHashField));
            SaveItemCommand = new RelayCommand(_ => Run(SaveItem));
            RenameHashFieldCommand = new RelayCommand(_ => Run(RenameHashField));
            ModifyScoreCommand = new RelayCommand(_ => Run(ModifyScore));
            DeleteItemCommand = new RelayCommand(_ => Run(DeleteItem));
        }

        /// <summary>
        /// The item chosen in the value panel; choosing one copies it into the edit boxes.
        /// </summary>
        public object SelectedItem
        {
            get => _selectedItem;
            set
            {
                SetField(ref _selectedItem, value);
                // A StreamItem or null matches no case and leaves the edit boxes unchanged, so
                // they keep their last values after Reload clears the selection.
                switch (value)
                {
                    // Only a hash item sets EditName; the other types leave whatever EditName
                    // already held.
                    case HashItem hashItem:
                        EditName = hashItem.StringName;
                        EditValue = hashItem.StringValue;
                        break;
                    case ListItem listItem:
                        EditValue = listItem.StringValue;
                        break;
                    case SetItem setItem:
                        EditValue = setItem.StringValue;
                        break;
                    case ZSetItem zSetItem:
                        EditValue = zSetItem.StringValue;
                        EditScore = zSetItem.Score;
                        break;
                }
            }
        }

        public string EditName
        {
            get => _editName;
            set => SetField(ref _editName, value);
        }

        public string EditValue
        {
            get => _editValue;
            set => SetField(ref _editValue, value);
        }

        public double EditScore
        {
            get => _editScore;
            set => SetField(ref _editScore, value);
        }

        /// <summary>
        /// Null text becomes an empty byte array, so an empty value is written instead of a null
        /// argument.
        /// </summary>
        private static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text ?? string.Empty);

        /// <summary>
        /// Shows the key again from its first page, as it now is on the server.
        /// </summary>
        private void Reload(RedisKeyModel key)
        {
            // Clearing the selection first means SaveItem and DeleteItem do nothing until an item
            // from the reloaded page is chosen.
            SelectedItem = null;
            LoadKey(key, true);
        }

        public void SaveString()
        {
            if (SelectedKey is RedisStringModel stringModel)
            {
                // Writes stringModel.Value as UTF-8 bytes under the key's raw name.
                RedisDetailService.SaveString(SelectedDbNumber, stringModel.Name, Bytes(stringModel.Value));
                Reload(stringModel);
            }
        }

        /// <summary>
        /// Adds the field EditName with the value EditValue; an existing field is refused.
        /// </summary>
        public void AddHashField()
        {
            // An empty field name returns without any notification.
            if (SelectedKey is not RedisHashModel hashModel || string.IsNullOrEmpty(EditName))
            {
                return;
            }
            // An existing field is refused here, not overwritten; changing a field's value goes
            // through SaveItem.
            if (RedisDetailService.HKeyExist(SelectedDbNumber, hashModel.Name, Bytes(EditName)))
            {
                MainViewModel.NotificationMsg = $"The field {EditName} already exists.";
                return;
            }
            RedisDetailService.AddNewHash(SelectedDbNumber, hashModel.Name, Bytes(EditName), Bytes(EditValue));
            Reload(hashModel);
        }

        /// <summary>
        /// Writes EditValue into the selected item: a hash field's value, a list element, or a set
        /// or sorted-set member's new name (refused when that member already exists).
        /// </summary>
        public void SaveItem()
        {
            var key = SelectedKey;
            // Hash and list writes count as changed unconditionally. For sets and sorted sets, the
            // service's boolean decides between reloading and showing the notice.
            var changed = true;
            switch (SelectedItem)
            {
                case HashItem hashItem:
                    RedisDetailService.SaveHash(SelectedDbNumber, key.Name, hashItem.Name, Bytes(EditValue));
                    break;
                case ListItem listItem:
                    // The element is addressed by the index it had when loaded.
                    RedisDetailService.ModifyListItem(SelectedDbNumber, key.Name, listItem.Index, Bytes(EditValue));
                    break;
                case SetItem setItem:
                    // The member is identified by its old bytes and replaced by EditValue. False
                    // skips the reload and shows the notice instead.
                    changed = RedisDetailService.ModifySetItem(SelectedDbNumber, key.Name, setItem.Value, Bytes(EditValue));
                    break;
                case ZSetItem zSetItem:
                    changed = RedisDetailService.ModifyZSetItem(SelectedDbNumber, key.Name, zSetItem.Value, Bytes(EditValue));
                    break;
                // Nothing is selected, or a stream entry, which has no inline edit: no call is
                // made and nothing is reloaded.
                default:
                    return;
            }
            if (!changed)
            {
                MainViewModel.NotificationMsg = $"{EditValue} is unchanged or already a member.";
                return;
            }
            Reload(key);
        }

        public void RenameHashField()
        {
            // An empty new name is ignored.
            if (SelectedItem is HashItem hashItem && !string.IsNullOrEmpty(EditName))
            {
                RedisDetailService.RenameHKey(SelectedDbNumber, SelectedKey.Name, hashItem.Name, Bytes(EditName));
                Reload(SelectedKey);
            }
        }

        public void ModifyScore()
        {
            if (SelectedItem is ZSetItem zSetItem)
            {
                // The member is matched by its bytes and given EditScore as its score.
                RedisDetailService.ModifyScore(SelectedDbNumber, SelectedKey.Name, zSetItem.Value, EditScore);
                Reload(SelectedKey);
            }
        }

        public void DeleteItem()
        {
            var key = SelectedKey;
            // Unlike SaveItem, this switch also handles a stream entry, deleted by its id bytes.
            switch (SelectedItem)
            {
                case HashItem hashItem:
                    RedisDetailService.DeleteHKey(SelectedDbNumber, key.Name, hashItem.Name);
                    break;
                case ListItem listItem:
                    RedisDetailService.DeleteListItem(SelectedDbNumber, key.Name, listItem.Index);
                    break;
                case SetItem setItem:
                    RedisDetailService.DeleteSetItem(SelectedDbNumber, key.Name, setItem.Value);
                    break;
                case ZSetItem zSetItem:
                    RedisDetailService.DeleteZSetItem(SelectedDbNumber, key.Name, zSetItem.Value);
                    break;
                case StreamItem streamItem:
                    RedisDetailService.DeleteStreamItem(SelectedDbNumber, key.Name, streamItem.Id);
                    break;
                default:
                    return;
            }
            Reload(key);
        }

        /// <summary>
        /// Runs a popup's work on a BackgroundWorker while running is set. The work returns null on
        /// success or the refusal; done then gets the message and its colour, and the shown key is
        /// loaded again after a success.
        /// </summary>
        private void RunPopup(RedisKeyModel key, Action<bool> running, Func<string> work, string success, Action<string, string> done)
        {
            // Callers pass the key through an as cast, so a key of the wrong type arrives as null.
            // In that case the popup does nothing and shows no message.
            if (key == null)
            {
                return;
            }
            // Each call gets its own worker, so runs started from different popups proceed
            // independently.
            var worker = new BackgroundWorker();
            // The work's return value becomes e.Result: null for success, a string for a refusal.
            // An exception becomes e.Error.
            worker.DoWork += (sender, e) => e.Result = work();
            worker.RunWorkerCompleted += (sender, e) =>
            {
                // Runs on the UI thread. The counter and the running flag are released before the
                // message or the reload, whatever the outcome.
                MainViewModel.DecreaseWorker();
                running(false);
                if (e.Error != null)
                {
                    Logger.Error(e.Error);
                    done(e.Error.Message, ErrorColor);
                }
                else if (e.Result is string refusal)
                {
                    done(refusal, ErrorColor);
                }
                else
                {
                    done(success, SuccessColor);
                    // Every successful popup refreshes the key's TTL and then its items, not only
                    // SetTtl.
                    UpdateRedisKeyModelTtl(key);
                    Reload(key);
                }
            };
            // The running flag and IncreaseWorker are set before the worker starts, so the
            // completion handler's release has a matching increment.
            running(true);
            MainViewModel.IncreaseWorker();
            worker.RunWorkerAsync();
        }

        public void AddListItem()
        {
            var vm = AddListItemViewModel;
            // The key and the inputs are read here on the UI thread and only captured by the
            // lambda, so edits made in the popup while it runs do not change what is written.
            // SelectedDbNumber, by contrast, is read when the work runs.
            var (key, value, top) = (SelectedKey as RedisListModel, Bytes(vm.ItemValue), vm.TopInsert);
            RunPopup(key, b => vm.BackgroundRunning = b, () =>
            {
                RedisDetailService.AddNewListItem(SelectedDbNumber, key.Name, value, top);
                return null;
            }, "Added.", (m, c) => (vm.Message, vm.MessageColor) = (m, c));
        }

        public void AddSetItem()
        {
            var vm = AddSetItemViewModel;
            var (key, value) = (SelectedKey as RedisSetModel, Bytes(vm.ItemValue));
            RunPopup(key, b => vm.BackgroundRunning = b, () =>
            {
                // A refusal string ends the work without writing; RunPopup shows it in the error
                // colour and does not reload.
                if (RedisDetailService.SetItemExist(SelectedDbNumber, key.Name, value))
                {
                    return "The member already exists.";
                }
                RedisDetailService.AddNewSetItem(SelectedDbNumber, key.Name, value);
                return null;
            }, "Added.", (m, c) => (vm.Message, vm.MessageColor) = (m, c));
        }

        public void AddZSetItem()
        {
            var vm = AddZSetItemViewModel;
            // The score is captured from the popup together with the value, before the work
            // starts.
            var (key, value, score) = (SelectedKey as RedisZSetModel, Bytes(vm.ItemValue), vm.Score);
            RunPopup(key, b => vm.BackgroundRunning = b, () =>
            {
                if (RedisDetailService.ZSetItemExist(SelectedDbNumber, key.Name, value))
                {
                    return "The member already exists.";
                }
                RedisDetailService.AddNewZSetItem(SelectedDbNumber, key.Name, value, score);
                return null;
            }, "Added.", (m, c) => (vm.Message, vm.MessageColor) = (m, c));
        }

        /// <summary>
        /// Adds an entry with the id MessageId ("*" for a new one) and the JSON object of
        /// MessageValue as its fields; an existing id is refused.
        /// </summary>
        public void AddStreamItem()
        {
            var vm = AddStreamItemViewModel;
            var (key, id, json) = (SelectedKey as RedisStreamModel, vm.MessageId, vm.MessageValue);
            RunPopup(key, b => vm.BackgroundRunning = b, () =>
            {
                // An empty id or "*" skips the existence check and is passed on unchanged; any
                // other id is looked up first.
                if (!string.IsNullOrEmpty(id) && id != "*" && RedisDetailService.StreamItemExist(SelectedDbNumber, key.Name, Bytes(id)))
                {
                    return $"The entry {id} already exists.";
                }
                // Blank JSON gives null fields. Invalid JSON throws JsonException, which RunPopup
                // shows as an error message. Because the target type is object, the field values
                // deserialize as JsonElement.
                var fields = string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<Dictionary<string, object>>(json);
                RedisDetailService.AddNewStreamItem(SelectedDbNumber, key.Name, id, fields);
                return null;
            }, "Added.", (m, c) => (vm.Message, vm.MessageColor) = (m, c));
        }

        /// <summary>
        /// Sets the shown key's TTL in seconds; a negative one removes the expiry.
        /// </summary>
        public void SetTtl()
        {
            var vm = SetTtlViewModel;
            var (key, ttl) = (SelectedKey, vm.Ttl);
            // Unlike the add popups, the outcome is written to AddNewKeyMessage and
            // AddNewKeyMessageColor.
            RunPopup(key, b => vm.BackgroundRunning = b, () =>
            {
                RedisDetailService.SetTtl(SelectedDbNumber, key.Name, ttl);
                return null;
            }, "TTL set.", (m, c) => (vm.AddNewKeyMessage, vm.AddNewKeyMessageColor) = (m, c));
        }
    }
}
