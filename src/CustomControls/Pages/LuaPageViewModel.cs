/*
 * Runs Lua script commands against the selected Redis server and database on a background worker
 * and appends each reply to an output editor. EvalLua copies the script text out of the editor and
 * hands it, with the command type, keys and args, to the eval worker. That worker's DoWork calls
 * the tab's RedisDetailService and reports the reply or error message through ReportProgress, and
 * the ProgressChanged handler formats it with OutputResult. StopLua uses a second worker to send a
 * script kill and prints its reply the same way. BackgroundRunning and the main view model's
 * worker count are raised before an eval starts and lowered in its completion handler.
 */
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using RedisAssistant.ViewModels;
using StackExchange.Redis;
using System;
using System.ComponentModel;
using System.Text;

namespace RedisAssistant.CustomControls.Pages
{
    public class LuaPageViewModel : ViewModelBase
    {
        /// <summary>
        /// Each worker checks only its own IsBusy, so StopLua can start a kill even while the eval
        /// worker is busy.
        /// </summary>
        private readonly BackgroundWorker _bgEvalLuaBackgroundWorker;
        private readonly BackgroundWorker _bgKillLuaBackgroundWorker;

        private bool _backgroundRunning;
        private string _keys = string.Empty;
        private string _args = string.Empty;

        public LuaPageViewModel()
        {
            _bgEvalLuaBackgroundWorker = new BackgroundWorker
            {
                WorkerSupportsCancellation = true,
                WorkerReportsProgress = true
            };
            _bgEvalLuaBackgroundWorker.DoWork += _bgEvalLuaBackgroundWorker_DoWork;
            _bgEvalLuaBackgroundWorker.ProgressChanged += _bgEvalLuaBackgroundWorker_ProgressChanged;
            _bgEvalLuaBackgroundWorker.RunWorkerCompleted += _bgEvalLuaBackgroundWorker_RunWorkCompleted;

            _bgKillLuaBackgroundWorker = new BackgroundWorker
            {
                WorkerSupportsCancellation = true,
                WorkerReportsProgress = true
            };
            _bgKillLuaBackgroundWorker.DoWork += _bgKillLuaBackgroundWorker_DoWork;
            _bgKillLuaBackgroundWorker.ProgressChanged += _bgKillLuaBackgroundWorker_ProgressChanged;
            _bgKillLuaBackgroundWorker.RunWorkerCompleted += _bgKillLuaBackgroundWorker_RunWorkCompleted;
        }

        /// <summary>
        /// Starts one script command, unless the script editor is empty or an eval is already
        /// running; in both of those cases the call does nothing and prints nothing. The empty-text
        /// check applies to every type, including ScriptFlush, which does not use the text. Only
        /// the editor's text is sent to the worker, as a string, so the background code never reads
        /// from the script editor.
        /// </summary>
        public void EvalLua(ServerTabViewModel serverTabViewModel, string type, TextEditor luaScriptEditor, TextEditor luaOutputEditor, string[] keys, string[] args)
        {
            if (string.IsNullOrEmpty(luaScriptEditor.Text))
            {
                return;
            }
            if (!_bgEvalLuaBackgroundWorker.IsBusy)
            {
                // Raised here and cleared only in the completion handler; IncreaseWorker is paired
                // with the DecreaseWorker call made there.
                BackgroundRunning = true;
                serverTabViewModel.MainViewModel.IncreaseWorker();
                _bgEvalLuaBackgroundWorker.RunWorkerAsync(new object[] { serverTabViewModel, type, luaScriptEditor.Text, luaOutputEditor, keys, args });
            }
        }

        /// <summary>
        /// Runs off the UI thread, and the six-element array must keep the order built in EvalLua.
        /// For ScriptLoad the reported value is the digest string rather than a RedisResult.
        /// EvalSha and ScriptExists receive the editor text unchanged in place of a script.
        /// </summary>
        private void _bgEvalLuaBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            object[] parameters = (object[])e.Argument;

            ServerTabViewModel serverTabViewModel = (ServerTabViewModel)parameters[0];
            string type = (string)parameters[1];
            string luaScriptText = (string)parameters[2];
            TextEditor luaOutEditor = (TextEditor)parameters[3];
            string[] keys = (string[])parameters[4];
            string[] args = (string[])parameters[5];

            try
            {
                RedisResult redisResult = null;
                // A type that matches none of these cases reports nothing, but the completion
                // handler still runs.
                switch (type)
                {
                    case "Eval":
                        redisResult = serverTabViewModel.RedisDetailService.Eval(serverTabViewModel.SelectedDbNumber, luaScriptText, keys, args);
                        _bgEvalLuaBackgroundWorker.ReportProgress(1, new object[] { serverTabViewModel, luaOutEditor, redisResult });
                        break;
                    case "ScriptFlush":
                        redisResult = serverTabViewModel.RedisDetailService.ScriptFlush();
                        _bgEvalLuaBackgroundWorker.ReportProgress(1, new object[] { serverTabViewModel, luaOutEditor, redisResult });
                        break;
                    case "ScriptLoad":
                        string digest = serverTabViewModel.RedisDetailService.ScriptLoad(serverTabViewModel.SelectedDbNumber, luaScriptText);
                        _bgEvalLuaBackgroundWorker.ReportProgress(1, new object[] { serverTabViewModel, luaOutEditor, digest });
                        break;
                    case "EvalSha":
                        redisResult = serverTabViewModel.RedisDetailService.Evalsha(serverTabViewModel.SelectedDbNumber, luaScriptText, keys, args);
                        _bgEvalLuaBackgroundWorker.ReportProgress(1, new object[] { serverTabViewModel, luaOutEditor, redisResult });
                        break;
                    case "ScriptExists":
                        redisResult = serverTabViewModel.RedisDetailService.ScriptExists(luaScriptText);
                        _bgEvalLuaBackgroundWorker.ReportProgress(1, new object[] { serverTabViewModel, luaOutEditor, redisResult });
                        break;
                }
            }
            catch (Exception ex)
            {
                // The error is shown in the output editor as plain text, through the same string
                // path as a ScriptLoad digest.
                _bgEvalLuaBackgroundWorker.ReportProgress(1, new object[] { serverTabViewModel, luaOutEditor, ex.Message });
            }
            // Set after the try block, so it is set even when the call failed; this lets the
            // completion handler lower the worker count every time.
            e.Result = serverTabViewModel;
        }

        /// <summary>
        /// ProgressChanged is raised on the thread that called RunWorkerAsync when that thread has
        /// a synchronization context, so the editor is changed there rather than on the worker
        /// thread.
        /// </summary>
        private void _bgEvalLuaBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.UserState is object[] results)
            {
                if (results[0] is ServerTabViewModel serverTabViewModel)
                {
                    if (results[1] is TextEditor luaOutEditor)
                    {
                        OutputResult(serverTabViewModel, luaOutEditor, results[2]);
                    }
                }
            }
        }


        private void _bgEvalLuaBackgroundWorker_RunWorkCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Result is ServerTabViewModel serverTabViewModel)
            {
                serverTabViewModel.MainViewModel.DecreaseWorker();
            }
            BackgroundRunning = false;
        }
        /// <summary>
        /// Appends one entry of the form host:port[db]&gt;result to the output editor, then scrolls
        /// to its end. A RedisResult is flattened by GetRedisResultContent with its trailing
        /// newline trimmed, and a string is used as is. Anything else prints an empty result after
        /// the prompt.
        /// </summary>
        private void OutputResult(ServerTabViewModel serverTabViewModel, TextEditor luaOutEditor, object obj)
        {
            string resultStr = string.Empty;
            if (obj is RedisResult redisResult)
            {
                StringBuilder strBuilder = new StringBuilder();
                GetRedisResultContent(redisResult, strBuilder);
                resultStr = strBuilder.ToString().TrimEnd('\n');
            }
            else if (obj is string res)
            {
                resultStr = res;
            }

            // The newline separator is added only when the editor already has text, so the first
            // entry does not start with a blank line.
            if (luaOutEditor.Text.Length == 0)
            {
                luaOutEditor.Document.Insert(luaOutEditor.Text.Length, $"{serverTabViewModel.RedisModel.Host}:{serverTabViewModel.RedisModel.Port}[{serverTabViewModel.SelectedDbNumber}]>{resultStr}");
            }
            else
            {
                luaOutEditor.Document.Insert(luaOutEditor.Text.Length, $"\n{serverTabViewModel.RedisModel.Host}:{serverTabViewModel.RedisModel.Port}[{serverTabViewModel.SelectedDbNumber}]>{resultStr}");
            }
            var location = luaOutEditor.Document.GetLocation(luaOutEditor.Document.TextLength);
            luaOutEditor.ScrollTo(location.Line, location.Column);
        }

        /// <summary>
        /// Writes one line per scalar value and recurses into arrays. tabCount starts at -1, so a
        /// top-level array raises it to 0 and its items get no indent, while each deeper array adds
        /// one level of two spaces. For example, the reply [1, [2, nil]] gives "1", then "  2",
        /// then "  (nil)", each followed by a newline. A top-level scalar also gets no indent,
        /// because the loop runs zero times at -1.
        /// </summary>
        private void GetRedisResultContent(RedisResult redisResult, StringBuilder res, int tabCount = -1)
        {
            if (redisResult.Type == ResultType.MultiBulk)
            {
                RedisResult[] redisResultArr = (RedisResult[])redisResult;
                // A null array, as from a nil multi-bulk reply, is printed as (nil) and indented
                // three spaces per level instead of two.
                if (redisResultArr != null)
                {
                    tabCount++;
                    foreach (var item in redisResultArr)
                    {
                        GetRedisResultContent(item, res, tabCount);
                    }
                }
                else
                {
                    for (int i = 0; i < tabCount; i++)
                    {
                        res.Append("   ");
                    }
                    res.Append("(nil)\n");
                }
            }
            else
            {
                for (int i = 0; i < tabCount; i++)
                {
                    res.Append("  ");
                }
                if (!redisResult.IsNull)
                {
                    res.Append($"{redisResult}\n");
                }
                else
                {
                    res.Append("(nil)\n");
                }
            }
        }

        /// <summary>
        /// Does nothing if a kill is already in progress. Unlike EvalLua, it leaves
        /// BackgroundRunning and the worker count untouched.
        /// </summary>
        public void StopLua(ServerTabViewModel serverTabViewModel, TextEditor luaOutputEditor)
        {
            if (!_bgKillLuaBackgroundWorker.IsBusy)
            {
                _bgKillLuaBackgroundWorker.RunWorkerAsync(new object[] { serverTabViewModel, luaOutputEditor });
            }
        }

        /// <summary>
        /// A failed kill is reported through the main view model's notification message rather than
        /// in the output editor.
        /// </summary>
        private void _bgKillLuaBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            if (e.Argument is object[] results)
            {
                if (results[0] is ServerTabViewModel serverTabViewModel)
                {
                    if (results[1] is TextEditor luaOutEditor)
                    {
                        try
                        {
                            RedisResult redisResult = serverTabViewModel.RedisDetailService.ScriptKill();
                            _bgKillLuaBackgroundWorker.ReportProgress(1, new object[] { serverTabViewModel, luaOutEditor, redisResult });
                        }
                        catch (Exception ex)
                        {
                            serverTabViewModel.MainViewModel.NotificationMsg = ex.ToString();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only a RedisResult is printed here, since the kill path never reports a string.
        /// </summary>
        private void _bgKillLuaBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.UserState is object[] results)
            {
                if (results[0] is ServerTabViewModel serverTabViewModel)
                {
                    if (results[1] is TextEditor luaOutEditor)
                    {
                        if (results[2] is RedisResult redisResult)
                        {
                            OutputResult(serverTabViewModel, luaOutEditor, redisResult);
                        }
                    }
                }
            }
        }
        private void _bgKillLuaBackgroundWorker_RunWorkCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }

        /// <summary>
        /// BackgroundRunning is true from the moment EvalLua starts the eval worker until that
        /// worker's completion handler runs.
        /// </summary>
        public bool BackgroundRunning { get => _backgroundRunning; set => SetField(ref _backgroundRunning, value); }
        public string Keys { get => _keys; set => SetField(ref _keys, value); }
        public string Args { get => _args; set => SetField(ref _args, value); }
    }
}
