/*
 * Sends a plain-language request, together with a fixed system prompt describing the supported mSL
 * subset, to the Anthropic Messages API and shows the returned script so the caller can take it.
 * The constructor chooses between the key-entry panel and the main panel depending on whether a
 * key is stored, and SaveKey_Click and ChangeKey_Click switch between them. Generate_Click runs
 * each request through CallClaudeAsync, which posts JSON, turns a non-success status into an
 * exception carrying the API's own error text, and strips markdown fences from the reply. A
 * per-request CancellationTokenSource plus the _isClosed flag set in OnClosed keep late responses
 * from writing to the window.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Navigation;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

public partial class AiScriptGeneratorWindow : Window
{
    // An HttpClient can safely be reused across requests; creating a new one per generation quickly
    // exhausts available sockets under repeated use.
    private static readonly HttpClient _httpClient = new();

    /// <summary>
    /// Sent unchanged as the request's "system" field on every generation. Its closing instruction
    /// asks for bare code, and StripCodeFences covers replies that still arrive fenced.
    /// </summary>
    private const string SystemPrompt = """
You write mSL (mIRC Scripting Language) scripts for TorreTia, a from-scratch reimplementation that supports a SPECIFIC, LIMITED subset of real mIRC syntax. Only use what's listed below - anything else will fail to parse or silently do nothing.

SUPPORTED:
- alias name { ... } blocks, callable as /name or $name(args)
- on <level>:EVENT:match:target:{ ... } handlers for LOAD, TEXT, ACTION, NOTICE, JOIN, PART, KICK, NICK, QUIT, TOPIC, RAWMODE, OP, DEOP, VOICE, DEVOICE, BAN, UNBAN, INVITE, CTCP, CTCPREPLY. LOAD fires once after an enabled script set is loaded/reloaded and is suitable for restoring explicitly persisted script state and re-arming timers. Level is almost always 1. match uses * and ? wildcards. target is a channel name, or ? for private messages.
- mIRC raw numeric handlers: raw 001:*:{ ... } (numeric may use * / ? wildcards). In these handlers $numeric is the three-digit numeric and $rawmsg is the complete original IRC line.
- if (...) { } elseif (...) { } else { }
- while (...) { }
- %variables (global), locals declared with "var %name = value", plus /set, /set -l, /unset, /inc and /dec
- $1, $2, ... $9, $0 (arg count), $1- (all args from 1 onward)
- Conditions: ==, !=, ===, !==, <, >, <=, >=, &&/&, ||/|, !, plus mIRC word operators isin, isincs, iswm, iswmcs, isnum, isletter, isalnum, isupper, islower, ison, isop, ishop, isvoice, isreg, ischan, isnotify, isignore. Word operators may be negated with ! (for example !isin).
- Identifiers: $true, $false, $null, $tab, $lf, $cr, $crlf, $comchar, $me, $mnick, $anick, $ulevel, $clevel, $event, $maddress, $numeric, $rawmsg, $target, $script / $script(N/filename), $scriptdir, $scriptdatadir, $newnick, $knick, $opnick, $vnick, $hnick, $banmask, $bnick, $nick (bare - the ambient event nick; or $nick(#chan,N[,aohvr[,aohvr]]) for channel-list lookup/filtering, with .pnick/.idle properties), $chan, $network, $host, $ip, $localport, $ssl, $cid, $uptime(mirc|server|system[,N]), $mircdir, $mircexe, $mircini, $logdir, $nopath(path), $nofile(path), $longfn(path), $shortfn(path), $lines(file), $read(file,N|r|s|w), $readn, $ini(file,...), $readini(file,section,item), $findfile(dir,wildcard,N), $finddir(dir,wildcard,N), $file(file).size/.ctime/.mtime/.atime/.path/.name/.ext/.isfile/.isdir/.exists/.lines/.md5/.sha1/.sha256/.sha384/.sha512/.readonly/.hidden/.filename/.fullpath, $timezone, $exists(path), $isfile(path), $isdir(path), $chantypes, $chanmodes, $prefix, $modespl, $nickmode, $usermode, $status, $idle, $online, $away, $awaymsg, $awaytime, $server, $servertarget, $serverip, $port, $tls, $address, $fulladdress, $site, $wildsite, $mask(address,type), $ial, $ial(nick-or-mask,N) with .nick/.user/.host/.addr/.account/.away/.gecos/.id/.mark, $ialchan(nick-or-mask,#chan,N) with .nick/.user/.host/.addr/.account/.away/.gecos/.id/.mark/.pnick, $ialmark(nick,N/name) with .name/.mark, $comchan(nick,N) with .op/.help/.voice properties, $len(text), $upper(text), $lower(text), $proper(text), $startswith/$startswithcs, $endswith/$endswithcs, $contains/$containscs, $word, $wordcount, $padleft, $padright, $gettok(text,N-or-range,delim), $lefttok(text,N,delim), $righttok(text,N,delim), $addtok(text,item,delim), $remtok(text,item,N,delim), $deltok(text,N,delim), $puttok(text,item,N,delim), $instok(text,item,N,delim), $findtok(text,item,N,delim), $istok(text,item,delim), $matchtok(text,substring,N,delim), $matchtokcs(text,substring,N,delim), $wildtok(text,pattern,N,delim), $wildtokcs(text,pattern,N,delim), $sorttok(text,delim[,flags]), $reptok(text,match,replacement,delim), $numtok(text,delim), $left(text,N), $right(text,N), $mid(text,start,len), $replace(text,old,new[,old2,new2,...]), $countcs(text,substring), $replacex, $replacexcs, $before, $after, $beforelast, $afterlast, $repeat, $coalesce, $str(text,N), $strip(text) (removes mIRC color/bold/underline/etc. codes), $chr(code), $asc(char), $isalpha(text), $isalnum(text), $isdigit(text), $ishex(text), $isbin(text), $isspace(text), $isnum(text), $isupper(text), $islower(text), $onchannel(nick[,#chan]), $hget(table,item), $hget(table,0), $hfind(table,pattern,N[,w|r]), $regex([name,]text,pattern) (returns 1/0 and stores captures), $regml([name,]N) (reads stored captures; N=0 count; legacy $regml(text,pattern,N) also supported), $regsubex(text,pattern,replacement), $iif(cond,true,false), $eval(text,N), $encode(text), $decode(base64), $calc(expr), $base(number,inbase,outbase), $longip(ip-or-number), $rand(min,max), $rands(min,max), $isodd(number), $iseven(number), $sign(number), $clamp(value,min,max), $between(value,min,max), $int(number), $frac(number), $pow(base,exp), $powmod(base,exp,mod), $modinv(base,mod), $ord(number), $log(number), $log2(number), $log10(number), $pi, $gcd/$lcm/$hypot, $cbrt(number), $sin/$sinh/$cos/$cosh/$tan/$tanh/$asin/$acos/$atan/$atan2 with .deg where applicable, $and/$or/$xor/$not/$biton/$bitoff/$isbit, $bytes(number[,options]).suf, $date[(format)], $adate, $day, $fulldate, $gmt[(format)], $daylight, $time, $ctime, $asctime, $ticks, $ticksq, $duration(seconds[,N]) / $duration(text), $timestamp, $timestampfmt, $logstamp, $logstampfmt, $mircpid, $cmdline, $utfencode, $utfdecode, $intersect, $min(...).alpha/.alphacs/.alnum/.alnumcs/.nick, $max(...).alpha/.alphacs/.alnum/.alnumcs/.nick, $rgb(r,g,b), $md5/$sha1/$sha256/$sha384/$sha512, $crc(text-or-file,N), $tempdir, $windir, $sysdir[(profile|desktop|documents|downloads|music|pictures|videos)], $desktop, $documents, $downloads, $computername, $username, $envvar(name|N), $diskfree(path), $disktotal(path), $diskused(path), $disk(0|N|path).free/.size/.path/.label/.type
- Text concatenation: use $+ between expanded values, e.g. %a $+ %b
- Control flow: if/elseif/else, while, break, continue, return, halt, local var declarations
- Timer identifiers: $timer(0), $timer(N/name), and .secs/.delay/.reps/.com/.command/.pause/.paused/.status/.ticks/.runs/.errors/.last
- Commands: /echo text, /say text, /msg target text, /notice target text, /me target text, /omsg #chan text (ops only), /onotice #chan text (ops only), /amsg text (all joined channels), /ame text (all joined channels), /join #chan [key] (/j), /part #chan [reason] (/leave), /partall [reason], /kick #chan nick [reason], /mode target modes, /umode [modes], /op [#chan] nick [nick...], /deop [#chan] nick [nick...], /voice [#chan] nick [nick...], /devoice [#chan] nick [nick...], /halfop [#chan] nick [nick...], /dehalfop [#chan] nick [nick...], /ban #chan mask, /unban #chan mask, /invite nick #chan, /nick newnick, /topic #chan text, /whois nick, /whowas nick, /who target, /names #chan, /list [pattern], /motd [server], /admin [server], /links [mask], /map [server], /trace [target], /info [server], /sversion [server] (/serverversion), /servertime [server] (/stime), /stats [query], /lusers, /knock #chan [message], /wallops text, /wallchops #chan text (/wc), /oper name password, /kill nick [reason], /kline args, /gline args, /rehash [server], /identify password, /ns command, /cs command, /ms command, /hs command, /bs command, /os command, /ping nick, /time nick, /version nick, /notify nick, /unnotify nick, /ignore mask, /unignore mask, /away [reason], /back, /query nick [text], /closemsg nick, /clear, /timestamp [on|off], /titlebar text (or -r to reset), /beep, /play path, /sound path, /quit [reason], /ctcp target request, /tokenize N text (splits text by character code N into $1-$9, replacing the current args), /regsub %var pattern replacement (replaces within %var's own current value - NOTE: unlike real mIRC this does NOT take a separate text argument, it always acts on a %variable), /timer [name] repeats interval command, /timerNAME repeats interval command, /timerNAME off, /timerNAME -p, /timerNAME -r, /timerNAME -m repeats milliseconds command, /timer* off, /set [-l] %var value, /unset [-l] %var [more vars/patterns], /unsetall, /inc %var [amount], /dec %var [amount], /hmake table, /hadd [-m] table item data, /hdel [-w] table item, /hfree [-w] table, /hinc table item [amount], /hdec table item [amount], /hsave [-oi] table file, /hload [-mi] table file, /alias name command, /alias -r name, /ialmark [-nrw] nick [name] [text], /write file text, /write -c|-lN|-ilN|-dlN file [text], /writeini file section item value, /remini file section [item], /copy source destination, /rename source destination, /remove file, /mkdir directory, /rmdir empty-directory, /noop text, /raw line (/quote)

FILE SAFETY: all mSL file reads/writes are sandboxed. Relative writes go to the current script's private $scriptdatadir. Reads may use that private data folder or files bundled beside the script. Never generate absolute paths outside those locations or .. traversal; TorreTia blocks them. /play and /sound are subject to the same safe-read rule.

Control flow also supports :labels and goto, plus $alias(), $isalias() and $isid. Hash tables may be explicitly persisted with the bounded /hsave and /hload subset listed above. NOT SUPPORTED - never use these, even though they're real mIRC features: /dialog and custom GUI, raw sockets (/sockopen etc.), DLL/COM interop, file-handle I/O (/fopen etc.), /run, /server, /disconnect.

Respond with ONLY the script code - no explanation, no markdown code fences, no commentary before or after. A few short ; comments in the script itself are fine if genuinely helpful, but keep the whole thing focused and no longer than what was actually asked for.
""";

    /// <summary>
    /// Stays null until UseScript_Click copies whatever ResultBox holds at that moment, so a caller
    /// should read it only after the dialog closes with a true result.
    /// </summary>
    public string? GeneratedScript { get; private set; }

    public AiScriptGeneratorWindow()
    {
        InitializeComponent();
        Services.WindowPlacementService.Attach(this, "AiScriptAssist");

        // A key made only of whitespace counts as missing, so the key-entry panel is shown instead
        // of the main panel.
        bool hasKey = !string.IsNullOrWhiteSpace(AppSettings.Instance.AnthropicApiKey);
        NoKeyPanel.Visibility = hasKey ? Visibility.Collapsed : Visibility.Visible;
        MainPanel.Visibility = hasKey ? Visibility.Visible : Visibility.Collapsed;
    }

    // The password box has no built-in reveal affordance. This toggle swaps in a plaintext twin
    // while holding the value in sync both ways with the real PasswordBox underneath.

    private bool _syncingApiKey;

    /// <summary>
    /// Swaps between the PasswordBox and its plaintext twin. _syncingApiKey is raised around the
    /// copy so that the PasswordChanged or TextChanged event the copy triggers returns early
    /// instead of writing the value straight back.
    /// </summary>
    private void ApiKeyEye_Changed(object sender, RoutedEventArgs e)
    {
        // Only a ToggleButton carries IsChecked, so any other sender is ignored.
        if (sender is not System.Windows.Controls.Primitives.ToggleButton tb)
        {
            return;
        }

        // IsChecked is a nullable bool, so an indeterminate (null) state is treated the same as
        // hidden.
        bool show = tb.IsChecked == true;
        _syncingApiKey = true;
        try
        {
            // Copy the current value before swapping which control is visible.
            if (show)
            {
                ApiKeyRevealBox.Text = ApiKeyBox.Password;
            }
            else
            {
                ApiKeyBox.Password = ApiKeyRevealBox.Text;
            }
        }
        finally
        {
            // Resetting the flag in finally matters: if it stayed true after a throwing setter,
            // both sync handlers would return early from then on and the two boxes would drift
            // apart.
            _syncingApiKey = false;
        }
        ApiKeyBox.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        ApiKeyRevealBox.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        tb.ToolTip = show ? "Hide API key" : "Show API key";
        if (show)
        {
            ApiKeyRevealBox.Focus();
            // The caret moves to the end so that further typing appends to the revealed key
            // instead of inserting at the start.
            ApiKeyRevealBox.CaretIndex = ApiKeyRevealBox.Text.Length;
        }
        else
        {
            ApiKeyBox.Focus();
        }
    }

    /// <summary>
    /// Mirrors typing in the PasswordBox into the reveal box. Setting Text raises TextChanged,
    /// which would set Password and raise this event again, so the flag check breaks that loop
    /// after one hop.
    /// </summary>
    private void ApiKeyBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_syncingApiKey)
        {
            return;
        }

        _syncingApiKey = true;
        try { ApiKeyRevealBox.Text = ApiKeyBox.Password; }
        finally { _syncingApiKey = false; }
    }

    /// <summary>
    /// Same as ApiKeyBox_PasswordChanged in the opposite direction, guarded by the same flag.
    /// </summary>
    private void ApiKeyRevealBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_syncingApiKey)
        {
            return;
        }

        _syncingApiKey = true;
        try { ApiKeyBox.Password = ApiKeyRevealBox.Text; }
        finally { _syncingApiKey = false; }
    }

    private void OpenExternalLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            // UseShellExecute is set so the URI is handed to the shell's default handler rather
            // than started as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri)
            {
                UseShellExecute = true
            });
            // Handled is set only after a successful start, so on failure the event stays
            // unhandled and the message box reports the exception text.
            e.Handled = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                "Could not open the link.\n\n" + ex.Message,
                "AI Script Assist",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// An empty or all-space entry does nothing. Otherwise the key is stored in memory first and
    /// saving is attempted second, so generation works for this session even when TrySave reports
    /// failure; the status line says which case happened.
    /// </summary>
    private void SaveKey_Click(object sender, RoutedEventArgs e)
    {
        string key = ApiKeyBox.Password.Trim();
        if (key.Length == 0)
        {
            return;
        }
        // CallClaudeAsync reads this property at request time, so the new key applies to the next
        // Generate without reopening the window.
        AppSettings.Instance.AnthropicApiKey = key;
        bool persisted = AppSettings.Instance.TrySave();
        NoKeyPanel.Visibility = Visibility.Collapsed;
        MainPanel.Visibility = Visibility.Visible;
        // Guidance left over from an earlier failed attempt is hidden, because it may refer to the
        // key just replaced.
        FailureHelpBorder.Visibility = Visibility.Collapsed;
        StatusText.Text = persisted
            ? "API key saved. You can generate a script now."
            : "API key is available for this session, but TorreTia could not save it to disk. You can generate now, but you will need to enter it again after restarting.";
    }

    private void ChangeKey_Click(object sender, RoutedEventArgs e)
    {
        // Clearing Password raises PasswordChanged, which also clears the reveal box. The stored
        // key in AppSettings stays as it was until SaveKey_Click replaces it.
        ApiKeyBox.Password = string.Empty;
        MainPanel.Visibility = Visibility.Collapsed;
        NoKeyPanel.Visibility = Visibility.Visible;
        ApiKeyBox.Focus();
    }

    // Set when the dialog closes. A call can still be awaiting its response at that instant, so this
    // is checked after each suspension point rather than relying on cancellation alone - there is a
    // small window between an await completing and the cancellation token being observed.

    private CancellationTokenSource? _generateCts;

    private bool _isClosed;

    /// <summary>
    /// This is an async void event handler, so every exception is handled inside it; one that
    /// escaped would surface on the dispatcher instead of in the status line.
    /// </summary>
    private async void Generate_Click(object sender, RoutedEventArgs e)
    {
        string prompt = PromptBox.Text.Trim();
        if (prompt.Length == 0)
        {
            return;
        }

        GenerateButton.IsEnabled = false;
        // Disabled so that a result from an earlier run cannot be accepted while a new request is
        // pending; ResultBox is cleared for the same reason.
        UseScriptButton.IsEnabled = false;
        StatusText.Text = "Generating...";
        FailureHelpBorder.Visibility = Visibility.Collapsed;
        ResultBox.Text = "";

        // A fresh CTS per click, with the previous one cancelled: clicking Generate twice in
        // quick succession should abandon the first request rather than racing two responses
        // into the results box.
        _generateCts?.Cancel();
        // The source is held in a local as well as in _generateCts, so the finally block can
        // dispose this request's own source even after a newer click has replaced the field.
        var operationCts = new CancellationTokenSource();
        _generateCts = operationCts;
        CancellationToken token = operationCts.Token;

        try
        {
            string result = await CallClaudeAsync(prompt, token);
            // Cancellation may arrive after the response has already completed, so the token is
            // checked again here. For example, if Generate is clicked twice, the first call's
            // await can return after the second click cancelled its token, and its result is
            // dropped instead of overwriting the box.
            if (_isClosed || token.IsCancellationRequested)
            {
                return;
            }
            ResultBox.Text = result;
            UseScriptButton.IsEnabled = true;
            StatusText.Text = "";
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            if (!_isClosed)
            {
                StatusText.Text = "Generation cancelled.";
            }
        }
        catch (Exception ex)
        {
            // After the window has closed, nothing is shown; the error is written to the log
            // instead.
            if (_isClosed)
            {
                ErrorLogService.Write("AI Script Assist", ex);
                return;
            }

            string message = ex.Message ?? "Unknown error";
            StatusText.Text = "Failed: " + message;
            // The same message text drives both the status line and the keyword matching in
            // GetFailureGuidance.
            FailureHelpText.Text = GetFailureGuidance(message);
            FailureHelpBorder.Visibility = Visibility.Visible;
        }
        finally
        {
            // Dispose the operation-owned CTS exactly once. OnClosed may already have cancelled
            // it; the local reference keeps disposal independent of the visible UI's lifetime.
            if (ReferenceEquals(_generateCts, operationCts))
            {
                _generateCts = null;
            }
            operationCts.Dispose();

            // Controls are left untouched once the window has closed.
            if (!_isClosed)
            {
                GenerateButton.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Picks help text by case-insensitive substring checks, and the first matching branch wins.
    /// For example, "HTTP 401" returns the key guidance and "HTTP 429" returns the rate/billing
    /// guidance. A message containing both "401" and "rate" gets the key guidance because that
    /// check runs first.
    /// </summary>
    private static string GetFailureGuidance(string message)
    {
        if (message.Contains("invalid x-api-key", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("unauthorized", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("401", StringComparison.OrdinalIgnoreCase))
        {
            return "Anthropic rejected the saved API key. Click Change API key, create or copy a current key from the Anthropic API Keys page, paste it, and save it. TorreTia does not include a shared AI key of its own.";
        }

        if (message.Contains("rate", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("429", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("credit", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("billing", StringComparison.OrdinalIgnoreCase))
        {
            return "Anthropic is refusing the request because of a rate, credit, or billing limit. Check the Anthropic Console for account/billing status, then try again. Your script text remains local until you press Generate script again.";
        }

        // This branch needs "model" together with either "not found" or "invalid". A bare
        // "invalid" without "model" falls through to the general guidance.
        if (message.Contains("model", StringComparison.OrdinalIgnoreCase) &&
            (message.Contains("not found", StringComparison.OrdinalIgnoreCase) ||
             message.Contains("invalid", StringComparison.OrdinalIgnoreCase)))
        {
            return "The configured Anthropic model was not accepted. This can happen when Anthropic changes model availability. Check for a newer TorreTia build or report the error through the in-app feedback tool.";
        }

        // Fallback for any message that no earlier check recognised, including network failures
        // that carry no status text.
        return "Check that this PC can reach api.anthropic.com, then try again. If the key may be old or revoked, click Change API key and replace it. If it still fails, copy the Failed message above into TorreTia's Bug / Suggestion report so the exact error can be diagnosed.";
    }

    /// <summary>
    /// Builds an anonymous request object whose property names are serialized exactly as written,
    /// which is why they are lowercase and snake_case to match the API's JSON fields. It posts the
    /// request, reads the whole body, and then either throws with the API's error text or returns
    /// the first content block's text, trimmed and with fences stripped.
    /// </summary>
    private async Task<string> CallClaudeAsync(string userPrompt, CancellationToken cancellationToken)
    {
        // The key is read at call time rather than cached, so a key saved moments earlier is used.
        string apiKey = AppSettings.Instance.AnthropicApiKey;

        var request = new
        {
            model = "claude-sonnet-5",
            max_tokens = 1500,
            system = SystemPrompt,
            messages = new[]
            {
                new { role = "user", content = userPrompt }
            }
        };

        // The request message is disposed when the method exits, together with its StringContent.
        using var req = new HttpRequestMessage(HttpMethod.Post, "https://api.anthropic.com/v1/messages");
        // Authentication is the raw key in the x-api-key header, together with the API version
        // header the endpoint requires.
        req.Headers.Add("x-api-key", apiKey);
        req.Headers.Add("anthropic-version", "2023-06-01");
        req.Content = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");

        using HttpResponseMessage response = await _httpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // The response is requested with ResponseHeadersRead, so the call returns once headers
        // arrive. The body is then read separately through HttpContentSafety, with a length
        // argument and the same cancellation token.
        string responseBody = await HttpContentSafety.ReadStringAsync(response.Content, 8388608L, cancellationToken, "AI script response");

        // The body is read before the status is checked, so an error response's JSON is available
        // for the message.
        if (!response.IsSuccessStatusCode)
        {
            string? apiError = ExtractErrorMessage(responseBody);
            // Example: a 401 whose body has error.message "invalid x-api-key" throws with that
            // text, which GetFailureGuidance maps to the key guidance. A non-JSON 502 body yields
            // "HTTP 502" instead.
            throw new InvalidOperationException(apiError ?? $"HTTP {(int)response.StatusCode}");
        }

        // A success body missing "content" throws KeyNotFoundException, and an empty content array
        // throws on index 0. Either exception reaches Generate_Click's general catch and is
        // reported as a failure.
        using var doc = JsonDocument.Parse(responseBody);
        // GetString returns null for a JSON null, which becomes an empty script here.
        string text = doc.RootElement.GetProperty("content")[0].GetProperty("text").GetString() ?? "";
        return StripCodeFences(text.Trim());
    }

    /// <summary>
    /// Returns error.message from an error body, or null when the body is not JSON (JsonException),
    /// lacks the property (KeyNotFoundException), or has the wrong JSON kind
    /// (InvalidOperationException). On null, the caller falls back to the HTTP status code.
    /// </summary>
    private static string? ExtractErrorMessage(string responseBody)
    {
        try
        {
            using var doc = JsonDocument.Parse(responseBody);
            return doc.RootElement.GetProperty("error").GetProperty("message").GetString();
        }
        catch (JsonException) { return null; }
        catch (KeyNotFoundException) { return null; }
        catch (InvalidOperationException) { return null; }
    }

    private static string StripCodeFences(string text)
    {
        // Models sometimes wrap output in markdown fences despite instructions; strip them
        // so the generated script is paste-ready.
        var lines = text.Split('\n');
        // Stripping applies only when there are at least two lines and the first starts with ```.
        // The opening line may carry a language tag such as "```msl".
        if (lines.Length >= 2 && lines[0].TrimStart().StartsWith("```"))
        {
            // The closing fence is the last line equal to ``` after trailing whitespace is
            // trimmed, so a trailing \r from CRLF output still matches.
            int lastFence = Array.FindLastIndex(lines, l => l.TrimEnd() == "```");
            if (lastFence > 0)
            {
                return string.Join('\n', lines[1..lastFence]);
            }
        }
        return text;
    }

    private void UseScript_Click(object sender, RoutedEventArgs e)
    {
        GeneratedScript = ResultBox.Text;
        // Setting DialogResult closes the window, which also runs OnClosed.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // The pending request is cancelled before the window closes. OnClosed cancels again, which
        // has no further effect on an already cancelled source.
        _generateCts?.Cancel();
        DialogResult = false;
    }

    protected override void OnClosed(EventArgs e)
    {
        // The flag is set before cancelling, so any continuation that resumes after the cancel
        // already sees the window as closed.
        _isClosed = true;
        _generateCts?.Cancel();
        base.OnClosed(e);
    }
}
