/*
 * Runs a vending terminal with a text display through the device protocol base class: it polls the
 * device, writes up to four lines of text, and turns card reads and product requests into REST
 * calls whose answers decide what the display shows and whether the device gets credit.
 * StartVending handles a presented card. ProcessPolling checks each polled message by polling
 * again and hands it to the base. ProcessMessage sends credit requests to
 * OnProductVendingRequested and debit messages to OnVendingEnded. The fields cardNumber,
 * selectedProduct and expiryTime are shared between these paths; once expiryTime passes, the next
 * poll puts the idle text back and logs out any active card.
 */
using log4net;
using RestSharp;
using JallaBex.API;
using JallaBex.Events;
using JallaBex.Rest;
using JallaBex.Support;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using static JallaBex.Device.Manager.WMF.EProtokoll;
using JallaBex.Device.IO;
using JallaBex.Device.API;
using JallaBex.Device.Manager;

namespace JallaBex.Device.Manager
{
  public static class AUG
  {
    public class AMI : WMF.EProtokoll.Device, IDisplayDevice
    {
      /// <summary>
      /// Culture whose NumberFormat FormatCurrency uses for amounts in the display templates.
      /// </summary>
      private readonly CultureInfo language;
      private readonly System.Globalization.RegionInfo region;
      private readonly JallaBex.Device.API.DeviceDisplayTextRenderer displayTextRenderer;
      /// <summary>
      /// Milliseconds that short status and error messages stay on screen before the idle text
      /// comes back.
      /// </summary>
      private const int messageDisplayTime = 8000;
      /// <summary>
      /// Time at which the shown text expires. ShowText with a display time sets it to Now plus
      /// that time, and ProcessPolling sets it to DateTime.MaxValue after drawing the idle text, so
      /// the idle text is written only once.
      /// </summary>
      private DateTime expiryTime;
      /// <summary>
      /// Lines past the fourth in a text are dropped by ShowText.
      /// </summary>
      private const int MAX_TEXT_LINES = 4;
      /// <summary>
      /// Null means no confirmation step: the credit response itself carries the authorization. Any
      /// value sends an immediate zero-count response and grants credit separately; DeviceButton
      /// also asks the device to confirm.
      /// </summary>
      private readonly SaleConfirmationType? saleConfirmationType;
      /// <summary>
      /// User id reported in a vending-ended message that OnVendingEnded treats as a failed vend.
      /// </summary>
      private const byte USER_ID_VEND_FAILED = (byte) 9;
      /// <summary>
      /// First byte of every write-line packet built by CreateWriteLine.
      /// </summary>
      private const byte COMMAND_TEXT = (byte) 88;

      /// <summary>
      /// Passes no address or mode and turns off checksum verification in the base device.
      /// </summary>
      public AMI(
        IDeviceManagerService deviceManagerService,
        ISettingsService settingsService,
        EventBroker eventBroker,
        BaseClient client,
        long id,
        string name,
        DeviceTask task,
        CultureInfo language,
        System.Globalization.RegionInfo region,
        List<DeviceDisplayTextDto> displayTexts,
        int requestTimeout,
        byte userId,
        string productId,
        SaleConfirmationType? saleConfirmationType,
        TimeSpan? vendingIdleTimeout,
        TimeSpan? productDrawTimeout)
        : base(deviceManagerService, settingsService, eventBroker, client, id, name, task, requestTimeout, 1000, Protocol.Internal,
          address: new byte?(), mode: new Mode?(), verifyChecksum: false, productId: productId, userId: userId, vendingIdleTimeout: vendingIdleTimeout, productDrawTimeout: productDrawTimeout)
      {
        // Holds the configured display texts; every GetDisplayText call below falls back to the
        // resource string when a key has no configured text.
        this.displayTextRenderer = new JallaBex.Device.API.DeviceDisplayTextRenderer(displayTexts);
        // Starting with an already expired time makes the first poll draw the idle text.
        this.expiryTime = this.Now;
        this.language = language;
        this.region = region;
        this.saleConfirmationType = saleConfirmationType;
      }

      /// <summary>
      /// Delay drops from 1000 to 100 while a card is active, so a session gets faster turns than
      /// idle polling.
      /// </summary>
      public override int Delay => this.cardNumber == null ? 1000 : 100;

      /// <summary>
      /// Logs the text and shows it through ShowError. FormatError ignores its argument, so the
      /// display shows the generic ErrorUnknown text for 8 seconds and the given text appears only
      /// in the log.
      /// </summary>
      public void DisplayText(string text)
      {
        this.logger.Error((object) text);
        this.ShowError(text);
      }

      public override void StartVending(string cardNumber)
      {
                // Holding lockPolling keeps this request-and-display sequence from interleaving
                // with poll handling.
                lock (this.lockPolling)
                {
                    try
                    {
                        this.cardNumber = cardNumber;
                        // Set by the success callback; if the error callback runs instead it stays
                        // false, and the card is logged out below.
                        bool isAuthorized = false;
                        if (this.deviceTask == DeviceTask.CheckEntrance)
                        {
                            this.logger.DebugFormat("Requested balance for card '{0}'", (object)cardNumber);
                            // CheckEntrance asks the server for the card's balance. The blocking
                            // Wait() means the packets below are sent only after the request has
                            // finished.
                            this.SendEventAsync<AUG.AMI.CardIdentificationResponseDto>((DeviceEventDto)new AUG.AMI.CardIdentificationRequestDto()
                            {
                                CardInformation = cardNumber,
                                CardType = CardType.Number
                            }, (Action<AUG.AMI.CardIdentificationResponseDto>)(response =>
                            {
                    isAuthorized = response.IsAuthorized;
                    TemplateModel model = response.ToModel(this.language, this.region);
                                // An authorized card sees its credit for vendingIdleTimeout; a
                                // refused card sees the refusal for 8 seconds.
                                if (isAuthorized)
                                    this.ShowText(this.displayTextRenderer.GetDisplayText(DeviceDisplayTextKey.VendingCredit, Resources.Strings.AmiVendingCredit, model), this.vendingIdleTimeout);
                                else
                                    this.ShowText(this.displayTextRenderer.GetDisplayText(DeviceDisplayTextKey.VendingNotAllowed, Resources.Strings.AmiVendingNotAllowed, model), TimeSpan.FromMilliseconds(messageDisplayTime));
                            }), (BaseRestClient<List<ErrorResponse>>.ErrorCallback)(errors =>
                            {
                                IEnumerable<string> messages = errors.Select<ErrorResponse, string>((Func<ErrorResponse, string>)(err => err.Message));
                                messages.ForEach<string>((Action<string>)(errorMessage => this.logger.Error((object)errorMessage)));
                                this.ShowError(string.Join("\n", messages));
                            })).Wait();
                            // A refused card is logged out, which also clears credit. An accepted
                            // card is logged in on the device only when a real user id is
                            // configured.
                            if (!isAuthorized)
                                this.Logout();
                            else if (this.userId != USER_ID_NO_USER)
                                this.Send(this.CreateLogin(this.userId)).WaitForSuccess(this.client.ReadTimeout);
                        }
                        else
                        {
                            // In other tasks the product is already chosen, so a single selection
                            // request both authorizes the card and prices the product.
                            this.logger.DebugFormat("Requested vending for card '{0}' and product '{1}'", (object)cardNumber, (object)this.selectedProduct);
                            this.SendEventAsync<AUG.AMI.ProductSelectionResponseDto>((DeviceEventDto)new AUG.AMI.ProductSelectionRequestDto()
                            {
                                CardInformation = cardNumber,
                                CardType = CardType.Number,
                                ProductId = this.selectedProduct
                            }, (Action<AUG.AMI.ProductSelectionResponseDto>)(response =>
                            {
                    isAuthorized = response.IsAuthorized;
                    TemplateModel model = response.ToModel(this.language, this.region);
                                if (!isAuthorized)
                                    this.ShowText(this.displayTextRenderer.GetDisplayText(DeviceDisplayTextKey.VendingNotAllowed, Resources.Strings.AmiVendingNotAllowed, model), TimeSpan.FromMilliseconds(messageDisplayTime));
                                else if (response.Price.HasValue && response.Price.Value > 0.0M)
                                    this.ShowText(this.displayTextRenderer.GetDisplayText(DeviceDisplayTextKey.VendingConfirmation, Resources.Strings.AmiVendingConfirmation, model), this.vendingIdleTimeout, NullableExtensions.HasValue<SaleConfirmationType>(this.saleConfirmationType, SaleConfirmationType.DeviceButton));
                                else
                                    this.ShowText(this.displayTextRenderer.GetDisplayText(DeviceDisplayTextKey.VendingSuccess, Resources.Strings.AmiVendingSuccess, model), this.productDrawTimeout);
                            }), (BaseRestClient<List<ErrorResponse>>.ErrorCallback)(errors =>
                            {
                                IEnumerable<string> messages = errors.Select<ErrorResponse, string>((Func<ErrorResponse, string>)(err => err.Message));
                                messages.ForEach<string>((Action<string>)(errorMessage => this.logger.Error((object)errorMessage)));
                                this.ShowError(string.Join("\n", messages));
                            })).Wait();
                            // Only an authorized selection sends credit for selectedProduct;
                            // otherwise the card is logged out.
                            if (!isAuthorized)
                                this.Logout();
                            else
                                this.Send(this.CreateCredit(this.selectedProduct)).WaitForSuccess(this.client.ReadTimeout);
                        }
                    }
                    catch
                    {
                        // Any failure shows the generic error and logs out, then rethrows so the
                        // caller also sees the exception.
                        this.ShowText(this.displayTextRenderer.GetDisplayText(DeviceDisplayTextKey.ErrorUnknown, Resources.Strings.AmiErrorUnknown), TimeSpan.FromMilliseconds(messageDisplayTime));
                        this.Logout();
                        throw;
                    }
                }
			}

      protected override void Start(bool reconnect)
      {
        // Resets expiry so a restart draws the idle text on its first poll.
        this.expiryTime = this.Now;
        // ShutdownPolling runs as a continuation once the polling task ends, however it ends.
        this.StartPolling().ContinueWith((Action<Task>) (t => this.ShutdownPolling(t)));
      }

      protected override void Close(bool reconnect)
      {
        // Waits for polling to stop before resetting, so no poll handler runs against cleared
        // state.
        this.StopPolling()?.WaitOne();
        this.Reset();
        if (this.client.IsConnected)
        {
          try
          {
            // Shows the offline text only while still connected. Errors are swallowed so
            // base.Close always runs.
            this.ShowText(this.displayTextRenderer.GetDisplayText(DeviceDisplayTextKey.VendingOffline, Resources.Strings.AmiVendingOffline));
          }
          catch
          {
            // ignored
          }
        }
        base.Close(reconnect);
      }

      protected override void ProcessPolling(string response)
      {
        // Checked on every poll. Once the current message has expired, the idle text is drawn and
        // any active card is logged out.
        if (this.Now >= this.expiryTime)
        {
          this.expiryTime = DateTime.MaxValue;
          this.ShowText(this.displayTextRenderer.GetDisplayText(DeviceDisplayTextKey.Idle, Resources.Strings.AmiIdle));
          if (!string.IsNullOrEmpty(this.cardNumber))
            this.Logout();
        }
        // Integrity check: after a 300 ms pause the poll is sent again, and the message is used
        // only if both replies match. Otherwise a failure packet is sent and the message is
        // dropped.
        if (!this.VerifyMessage(CreatePoll(), response))
        {
          if (this.logger.IsVerboseEnabled())
            this.logger.Warn((object) "Data integrity check failed!");
          this.Send(CreateFailed());
        }
        else
          base.ProcessPolling(response);
      }

      /// <summary>
      /// The match comes from IsCreditRequest. Mode is the optional single character; count is one
      /// digit.
      /// </summary>
      protected override void OnProductVendingRequested(Match match)
      {
                char? mode = match.Groups["mode"].ValueOrDefault()?.SingleOrDefault<char>();
                byte count = byte.Parse(match.Groups["count"].Value);
                string productId = match.Groups["productId"].Value;
                string userId = match.Groups["userId"].Value;
                // With a confirmation type, the device's request is answered at once with a zero
                // count (authorization false) and credit is cleared. This happens before the count
                // check below.
                if (this.saleConfirmationType.HasValue)
                {
                    this.Send(AUG.AMI.CreateCreditResponse(productId, userId, count, mode, false)).WaitForSuccess(this.client.ReadTimeout);
                    this.Send(this.CreateClearCredit()).WaitForSuccess(2000);
                }
                // Any count other than 1 throws; ProcessMessage catches it, shows the error text
                // and logs out.
                if (count != (byte)1)
                    throw new InvalidOperationException("Only count of 1 is supported!");
                bool isAuthorized = false;
                string displayText = (string)null;
                if (this.deviceTask == DeviceTask.CheckEntrance)
                {
                    // Leading zeros are removed to match the server's product ids: "007" becomes
                    // "7", and "000" becomes an empty string.
                    this.selectedProduct = productId.TrimStart('0');
                    this.logger.DebugFormat("Requested vending for card '{0}' and product '{1}'", (object)this.cardNumber, (object)this.selectedProduct);
                    this.SendEventAsync<AUG.AMI.ProductSelectionResponseDto>((DeviceEventDto)new AUG.AMI.ProductSelectionRequestDto()
                    {
                        CardInformation = this.cardNumber,
                        CardType = CardType.Number,
                        ProductId = this.selectedProduct
                    }, (Action<AUG.AMI.ProductSelectionResponseDto>)(response =>
                    {
                        isAuthorized = response.IsAuthorized;
                        TemplateModel model = response.ToModel(this.language, this.region);
                        if (!isAuthorized)
                            displayText = this.displayTextRenderer.GetDisplayText(DeviceDisplayTextKey.VendingNotAllowed, Resources.Strings.AmiVendingNotAllowed, model);
                        else if (this.saleConfirmationType.HasValue)
                            displayText = this.displayTextRenderer.GetDisplayText(DeviceDisplayTextKey.VendingConfirmation, Resources.Strings.AmiVendingConfirmation, model);
                        else
                            displayText = this.displayTextRenderer.GetDisplayText(DeviceDisplayTextKey.VendingSuccess, Resources.Strings.AmiVendingSuccess, model);
                    }), (BaseRestClient<List<ErrorResponse>>.ErrorCallback)(errors =>
                    {
                        IEnumerable<string> messages = errors.Select<ErrorResponse, string>((Func<ErrorResponse, string>)(err => err.Message));
                        messages.ForEach<string>((Action<string>)(errorMessage => this.logger.Error((object)errorMessage)));
                        // On a server error the generic error text is shown and isAuthorized stays
                        // false.
                        displayText = this.FormatError(string.Join("\n", messages));
                    })).Wait();
                }
                else
                    throw new Exception("Unsupported message!");
                // Without confirmation, the response itself answers the device: count 1 when
                // authorized, count 0 when not.
                if (!this.saleConfirmationType.HasValue)
                    this.Send(AUG.AMI.CreateCreditResponse(productId, userId, count, mode, isAuthorized)).WaitForSuccess(this.client.ReadTimeout);
                // With confirmation, an authorized sale grants credit and logs the user in only
                // after the selection call, then waits on the display for a button press when the
                // type is DeviceButton.
                if (isAuthorized && this.saleConfirmationType.HasValue)
                {
                    this.Send(this.CreateCredit(this.selectedProduct)).WaitForSuccess(this.client.ReadTimeout);
                    if (this.userId != USER_ID_NO_USER)
                        this.Send(this.CreateLogin(this.userId)).WaitForSuccess(this.client.ReadTimeout);
                    this.ShowText(displayText, this.vendingIdleTimeout, NullableExtensions.HasValue<SaleConfirmationType>(this.saleConfirmationType, SaleConfirmationType.DeviceButton));
                }
                else
                    this.ShowText(displayText, TimeSpan.FromMilliseconds(messageDisplayTime));
			}

      protected override void OnVendingEnded(Match match)
      {
        // The user id returned in the debit message doubles as the status: USER_ID_VEND_FAILED
        // marks a failed vend.
        byte userId = this.GetUserId(match);
        string productId = AUG.AMI.GetProductId(match).TrimStart('0');
                if (userId == USER_ID_VEND_FAILED)
                {
                    this.logger.DebugFormat("Vending ended for card '{0}' and product '{1}' with status: 'Error'", (object)this.cardNumber, (object)productId);
                    this.ShowText(this.displayTextRenderer.GetDisplayText(DeviceDisplayTextKey.VendingFailed, Resources.Strings.AmiVendingFailed), TimeSpan.FromMilliseconds(messageDisplayTime));
                    this.Logout();
                }
                else
                {
                    this.logger.DebugFormat("Vending ended for card '{0}' and product '{1}' with status: 'Successfull'", (object)this.cardNumber, (object)productId);
                    // Mismatches with the selected product or configured user are only logged;
                    // usage is still reported for the product the device names.
                    if (this.selectedProduct != productId)
                        this.logger.WarnFormat("Wrong product! (expected={0}, actual={1})", (object)this.selectedProduct, (object)productId);
                    if (this.userId != userId)
                        this.logger.WarnFormat("Wrong user! (expected={0}, actual={1})", (object)this.userId, (object)userId);
                    // Reports the usage to the server. Logout follows whether the report succeeds
                    // or fails.
                    this.SendEventAsync((DeviceEventDto)new AUG.AMI.ProductUsageRequestDto()
                    {
                        CardInformation = this.cardNumber,
                        CardType = CardType.Number,
                        ProductId = productId
                    }, (Action<IRestResponse>)(response =>
                    {
                        // Success text is shown only in CheckEntrance mode. In other modes the
                        // display keeps what it had until the logout below.
                        if (this.deviceTask != DeviceTask.CheckEntrance)
                            return;
                        // The success text lasts 8 seconds, but the Logout below runs right after
                        // it.
                        this.ShowText(this.displayTextRenderer.GetDisplayText(DeviceDisplayTextKey.VendingSuccess, Resources.Strings.AmiVendingSuccess), TimeSpan.FromMilliseconds(messageDisplayTime));
                    }), (BaseRestClient<List<ErrorResponse>>.ErrorCallback)(errors =>
                    {
                        IEnumerable<string> messages = errors.Select<ErrorResponse, string>((Func<ErrorResponse, string>)(err => err.Message));
                        messages.ForEach<string>((Action<string>)(errorMessage => this.logger.Error((object)errorMessage)));
                        this.ShowError(string.Join("\n", messages));
                    })).Wait();
                    this.Logout();
        }
      }

      protected override void ProcessMessage(string message)
      {
        try
        {
          Match result;
          // Credit requests are tested first. A message matching neither pattern is ignored. An
          // empty message throws in IsCreditRequest and lands in the catch.
          if (this.IsCreditRequest(message, out result))
            this.OnProductVendingRequested(result);
          else if (this.IsDebitRequest(message, out result))
            this.OnVendingEnded(result);
        }
        catch (Exception ex)
        {
          // Unlike StartVending, errors here are not rethrown; the session is ended with the error
          // text and a logout.
          this.logger.Error((object) "Error processing message!", ex);
          this.ShowText(this.displayTextRenderer.GetDisplayText(DeviceDisplayTextKey.ErrorUnknown, Resources.Strings.AmiErrorUnknown), TimeSpan.FromMilliseconds(messageDisplayTime));
          this.Logout();
        }
      }

      private static string FormatCurrency(decimal value, CultureInfo language, System.Globalization.RegionInfo region)
      {
        NumberFormatInfo numberFormat = language.NumberFormat;
        // The amount always has two decimals with the language's separator.
        string amount = string.Format((IFormatProvider) numberFormat, "{0:0.00}", (object) value);
        // The ISO code goes first for even positive patterns and last for odd ones. For example,
        // 12.5 with pattern 3 gives "12.50" or "12,50" followed by a space and the region's code.
        return string.Format(numberFormat.CurrencyPositivePattern % 2 == 0 ? "{1} {0}" : "{0} {1}", (object) amount, (object) region.ISOCurrencySymbol);
      }

      public string FormatError(string text)
      {
        // Returns the ErrorUnknown text whatever text is passed in.
        return this.displayTextRenderer.GetDisplayText(DeviceDisplayTextKey.ErrorUnknown, Resources.Strings.AmiErrorUnknown);
      }

      private static string GetProductId(Match match)
      {
        return match.Groups["productId"].Value;
      }

      protected override bool IsCreditRequest(string message, out Match result)
      {
                // A message that does not start with MESSAGE_CREDIT_REQUEST is not a credit
                // request. One that does must match the full pattern, or it throws instead of
                // returning false.
                if (message[0] != MESSAGE_CREDIT_REQUEST)
                {
                    result = (Match)null;
                    return false;
                }
                // For example, "w10120071" gives mode 1, userId 012, productId 007 and count 1;
                // without a mode the message is one character shorter.
                Match match = Regex.Match(message, "^w(?<mode>[01])?(?<userId>\\d{3})(?<productId>\\d{3})(?<count>\\d{1})$");
                if (!match.Success)
                    throw new Exception("Invalid message format!");
                result = match;
                return true;
			}

      protected override bool IsDebitRequest(string message, out Match result)
      {
        // A debit message is eight or nine digits: optional mode, two-digit user, three-digit
        // product, three-digit table number. For example, "09007000" gives userId 09 and productId
        // 007.
        Match match = Regex.Match(message, "^((?<mode>[01])?(?<userId>\\d{2})(?<productId>\\d{3})(?<tableNumber>\\d{3}))$");
        result = match.Success ? match : (Match) null;
        return match.Success;
      }

      protected override void Logout()
      {
        base.Logout();
        // After the base logout, credit on the device is cleared, waiting up to 2000 ms for
        // success.
        this.Send(this.CreateClearCredit()).WaitForSuccess(2000);
      }

      private void ShowError(string text)
      {
        this.ShowText(this.FormatError(text), TimeSpan.FromMilliseconds(messageDisplayTime));
      }

      private void ShowText(string text)
      {
        // Clearing first means lines that are skipped below end up blank.
        this.Send(AUG.AMI.CreateClearScreen()).WaitForSuccess(this.client.ReadTimeout);
        // Umlauts and ß become a base letter plus a colon, for example "Grüße" becomes "Gru:s:e".
        // The text is then split into display lines on '\n'.
        string[] lines = text.Replace("Ä", "A:").Replace("ä", "a:").Replace("Ö", "O:").Replace("ö", "o:").Replace("Ü", "U:").Replace("ü", "u:").Replace("ß", "s:").Split('\n');
        for (int index = 0; index < Math.Min(lines.Length, MAX_TEXT_LINES); ++index)
        {
          if (!string.IsNullOrEmpty(lines[index]))
            this.Send(AUG.AMI.CreateWriteLine(index + 1, lines[index])).WaitForSuccess(this.client.ReadTimeout);
        }
      }

      private void ShowText(string text, TimeSpan displayTime)
      {
        // The expiry is set before drawing, so the next poll after displayTime restores the idle
        // text.
        this.expiryTime = this.Now.Add(displayTime);
        this.ShowText(text);
      }

      private void ShowText(string text, TimeSpan displayTime, bool showConfirmation)
      {
        this.ShowText(text, displayTime);
        if (!showConfirmation)
          return;
        // Waits up to the display time for the device's one-byte answer to the confirmation
        // request.
        byte[] bytes = this.Send(AUG.AMI.CreateConfirmationRequest()).WaitForResult((int) displayTime.TotalMilliseconds);
        // 'R' keeps the text until expiry. 'F' expires it now, so the next poll shows idle and
        // logs out. Any other byte throws.
        if ((char) bytes[0] == 'R')
          return;
        if ((char) bytes[0] != 'F')
          throw new Exception("Unhandled response!");
        this.expiryTime = this.Now;
      }

      private bool VerifyMessage(WMF.EProtokoll.Device.Packet request, string message)
      {
        // The pause gives the device time before the second poll, whose reply must equal the
        // first.
        Thread.Sleep(300);
        byte[] bytes = this.Send(request).WaitForResult(this.client.ReadTimeout);
        return WMF.EProtokoll.Device.encoding.GetString(bytes) == message;
      }

      private static WMF.EProtokoll.Device.Packet CreateConfirmationRequest()
      {
        // Write-line number 6 with no text serves as the confirmation request; it still carries
        // the terminator byte.
        return AUG.AMI.CreateWriteLine(6, "");
      }

      private static WMF.EProtokoll.Device.Packet CreateClearScreen()
      {
        return AUG.AMI.CreateWriteLine(0, "");
      }

      private static WMF.EProtokoll.Device.Packet CreateCreditResponse(
        string productId,
        string userId,
        byte count,
        char? mode,
        bool isAuthorized)
      {
        // A refusal is encoded as count 0, so the device hands out nothing.
        if (!isAuthorized)
          count = (byte) 0;
        if (count > (byte) 2)
          throw new ArgumentException("Invalid count!");
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append(MESSAGE_CREDIT_REQUEST);
        if (mode.HasValue)
          stringBuilder.Append(mode.Value);
        // Ids are padded to three digits, for example productId "7", userId "12", count 1, mode
        // '1' gives the request prefix then "1", "012", "007", "1".
        stringBuilder.Append(userId.PadLeft(3, '0'));
        stringBuilder.Append(productId.PadLeft(3, '0'));
        stringBuilder.Append(count);
        string message = stringBuilder.ToString();
        return new WMF.EProtokoll.Device.Packet(WMF.EProtokoll.Device.encoding.GetBytes(message));
      }

      private static WMF.EProtokoll.Device.Packet CreateWriteLine(int number, string text)
      {
        // Accepts line numbers 0 to 4 and 6; 5 and anything outside that range throw.
        if (number < 0 || number == 5 || number > 6)
          throw new ArgumentOutOfRangeException(nameof (number));
        List<byte> byteList = new List<byte>() { COMMAND_TEXT };
        byteList.AddRange((IEnumerable<byte>) WMF.EProtokoll.Device.encoding.GetBytes(number.ToString()));
        if (!string.IsNullOrEmpty(text))
          byteList.AddRange((IEnumerable<byte>) WMF.EProtokoll.Device.encoding.GetBytes(text));
        if (number > 0)
          byteList.Add((byte) 3);
        return new WMF.EProtokoll.Device.Packet(byteList.ToArray());
      }

      [DataContract]
      private class CardIdentificationRequestDto : CardIdentificationEventDto
      {
        /// <summary>
        /// Card identification request posted during CheckEntrance when a card is presented.
        /// </summary>
        public override string Url => "/rest-api/device/ami/identification";
      }

      [DataContract]
      private class CardIdentificationResponseDto
      {
        [DataMember(Name = "isAuthorized")]
        public bool IsAuthorized { get; set; }

        [DataMember(Name = "availableCash")]
        public decimal? AvailableMoney { get; set; }

        [DataMember(Name = "text")]
        public string Text { get; set; }

        public TemplateModel ToModel(CultureInfo language, System.Globalization.RegionInfo region)
        {
          TemplateModel model = new TemplateModel();
          // A missing availableCash is formatted as zero credit.
          model.Add("customer.consumptionCredit", (object) AUG.AMI.FormatCurrency(this.AvailableMoney.GetValueOrDefault(), language, region));
          return model;
        }
      }

      [DataContract]
      private class ProductSelectionRequestDto : CardIdentificationEventDto
      {
        [DataMember(Name = "productId")]
        public string ProductId { get; set; }

        public override string Url => "/rest-api/device/ami/selection";
      }

      [DataContract]
      private class ProductSelectionResponseDto
      {
        [DataMember(Name = "isAuthorized")]
        public bool IsAuthorized { get; set; }

        [DataMember(Name = "availableCash")]
        public decimal? AvailableMoney { get; set; }

        [DataMember(Name = "productName")]
        public string ProductName { get; set; }

        [DataMember(Name = "productVariantName")]
        public string ProductVariantName { get; set; }

        [DataMember(Name = "price")]
        public decimal? Price { get; set; }

        /// <summary>
        /// Builds the template values for selection texts; with no price the price placeholder is
        /// null.
        /// </summary>
        public TemplateModel ToModel(CultureInfo language, System.Globalization.RegionInfo region)
        {
          TemplateModel.ProductVariant productVariant = new TemplateModel.ProductVariant()
          {
            Name = this.ProductVariantName,
            ProductName = this.ProductName,
            Price = this.Price.HasValue ? AUG.AMI.FormatCurrency(this.Price.Value, language, region) : (string) null
          };
          TemplateModel model = new TemplateModel();
          model.Add("customer.consumptionCredit", (object) AUG.AMI.FormatCurrency(this.AvailableMoney.GetValueOrDefault(), language, region));
          model.Add("productVariant.name", (object) productVariant.Name);
          model.Add("productVariant.fullName", (object) productVariant.FullName);
          model.Add("productVariant.price", (object) productVariant.Price);
          return model;
        }
      }

      [DataContract]
      private class ProductUsageRequestDto : CardIdentificationEventDto
      {
        [DataMember(Name = "productId")]
        public string ProductId { get; set; }

        /// <summary>
        /// Usage report sent once the device says a vend has ended successfully.
        /// </summary>
        public override string Url => "/rest-api/device/ami/usage";
      }
    }
  }
}
