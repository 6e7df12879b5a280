/*
 * Checks product licences kept as values under HKEY_CURRENT_USER keys. For each key it reads a
 * product id, serial number and unlocking code, rebuilds the code from that serial and the
 * installation id from VSDSupport.General.GetHDSerialNumber, and, when the codes match, asks an
 * activation web endpoint for the product's status through CheckIsActiveSN. All methods share the
 * one `key` handle and the checked_* properties. Read* methods use whatever key is currently open,
 * so a caller must call OpenSystemRegistry first and CloseSystemRegistry afterwards.
 * CheckForUnlockingCode tries the RegSDKeyName key, falls back to RegPyroKeyName and can prompt
 * for a code; the Tools and SDControl variants each check a single key.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using VSDSupport;

namespace LicenseValidator
{
    /// <summary>
    /// Not thread-safe state holder: each check method rewrites checked_keyLocation and the other
    /// checked_* properties, and later Store* or MinutesUntilExpire calls act on whichever key the
    /// last check selected.
    /// </summary>
    public class UnlockingCodeProtection
    {
        /// <summary>
        /// Handle replaced by every OpenSystemRegistry call; CloseSystemRegistry closes it but
        /// leaves the field set, so the null tests in the Read* methods only catch the never-opened
        /// case.
        /// </summary>
        private RegistryKey key;

        /// <summary>
        /// Subkey path under HKEY_CURRENT_USER used by every Store* method, MinutesUntilExpire,
        /// ReadCurrentCode and the parameterless GenerateUnlockingCode.
        /// </summary>
        public string checked_keyLocation { get; set; }
        public int checked_productId { get; set; }
        public string checked_serialNumber { get; set; }
        public string checked_installationID { get; set; }
        public string checked_unlockingCode { get; set; }
        /// <summary>
        /// Set only by CheckIsActiveSN from the response's EXPIRE field, clamped so it is never
        /// negative.
        /// </summary>
        public long checked_expireMinutes { get; set; }

        private ILog Log;
        /// <summary>
        /// Four alternative subkey paths; each check method picks one and copies it into
        /// checked_keyLocation.
        /// </summary>
        private String RegPyroKeyName = "Software\\ShowDirector\\PyroCreator4D";
        private String RegSDKeyName = "Software\\ShowDirector\\ShowDirector8";
        private String RegSDToolsKeyName = "Software\\ShowDirector\\SDTools";
        private String RegSDControlKeyName = "Software\\ShowDirector\\SDControl";
        /// <summary>
        /// Value names within the chosen subkey; all values are written as strings and parsed back
        /// on read.
        /// </summary>
        private String RegUnlockCode = "UC";
        private String RegSerialNumber = "SERIAL";
        private String RegProdId = "PROD";
        private String RegExpireTime = "001";
        /// <summary>
        /// Fixed size of the digit array in GenerateUnlockingCodeONLINE, matching the 32 hex digits
        /// of a GUID once its dashes are removed.
        /// </summary>
        private int RegSerialNumberLen = 32;
        public int SECURITY_EXPIRE_WARNING_MINUTES = 1440;  // Show a warning message when software is going to be suspended  : 24 hours
        public int SECURITY_OFFLINE_WARNING_MINUTES = 15;      // Show a warning message when offline and running in Trial mode : 15 minutes
        public int SECURITY_PRO_ACTIVECYCLE_CHECK_MINUTES = 60;     // How often to check in internet check server  : 1 hour
        public int SECURITY_CLOUD_ACTIVECYCLE_CHECK_MINUTES = 15;     // How often to check in internet check server  : 15 minutes
        public long SECURITY_PRO_OFFLINE_DELAY_MINUTES = 20160;     // How long the software will run without internet : 14 days
        public long SECURITY_CLOUD_OFFLINE_DELAY_MINUTES = 1440;     // How long the software will run without internet : 24 hours

        /// <summary>
        /// Initialises the checked_* properties so that callers see empty strings and zeros rather
        /// than nulls before any check runs.
        /// </summary>
        public UnlockingCodeProtection(ILog log)
        {
            Log = log;
            initCheckedValues();
        }

        /// <summary>
        /// Resets all six checked_* properties. Every failure path of CheckForUnlockingCode and the
        /// catch blocks call this, so a failed check leaves no licence data behind for callers to
        /// read.
        /// </summary>
        private void initCheckedValues()
        {
            checked_keyLocation = "";
            checked_productId = 0;
            checked_serialNumber = "";
            checked_installationID = "";
            checked_unlockingCode = "";
            checked_expireMinutes = 0;
        }

        #region System Registry Interface
        /// <summary>
        /// CreateSubKey opens the subkey for writing, or creates it when it does not exist, so even
        /// a read-only check leaves an empty key behind on a machine with no licence.
        /// </summary>
        public void OpenSystemRegistry(string regValue)
        {
            key = Registry.CurrentUser.CreateSubKey(regValue);
        }

        /// <summary>
        /// Opens and closes the key itself, so it can be called on its own; the id is written as a
        /// decimal string.
        /// </summary>
        public void StoreProdId(int prodId)
        {
            OpenSystemRegistry(checked_keyLocation);
            key.SetValue(RegProdId, prodId.ToString());
            CloseSystemRegistry();
        }
        /// <summary>
        /// Needs a key already opened by the caller. It returns -1 when the value is absent. A
        /// value that is present but not an integer gives 0, because int.TryParse sets its out
        /// argument to 0 on failure; for example, a stored "x" reads as 0, not -1.
        /// </summary>
        public int ReadProdId()
        {
            int prodId = -1 ;  // Default will be None
            if (key != null)
            {
                object value = key.GetValue(RegProdId);
                if (value != null)
                {
                    int.TryParse(value.ToString(), out prodId);
                }
            }

            return prodId;
        }

        /// <summary>
        /// Writes the code as given at checked_keyLocation, opening and closing the key itself.
        /// </summary>
        public void StoreUnlockingCode(string unlockingCode)
        {
            OpenSystemRegistry(checked_keyLocation);
            key.SetValue(RegUnlockCode, unlockingCode);
            CloseSystemRegistry();
        }
        /// <summary>
        /// Needs an open key; an absent value gives an empty string, which never equals a generated
        /// code.
        /// </summary>
        public string ReadUnlockingCode()
        {
            string unlockingCode = "";  // Default will be None
            if (key != null)
            {
                object value = key.GetValue(RegUnlockCode);
                if (value != null)
                {
                    unlockingCode = value.ToString();
                }
            }

            return unlockingCode;
        }

        /// <summary>
        /// Stores a minute count, in the units of Utilities.GetNowAsMinutes, under the value name
        /// held in RegExpireTime.
        /// </summary>
        public void StoreExpireTime(long time)
        {
            OpenSystemRegistry(checked_keyLocation);
            key.SetValue(RegExpireTime, time.ToString());
            CloseSystemRegistry();
        }

        /// <summary>
        /// Needs an open key; an absent or unparsable value gives 0, which MinutesUntilExpire then
        /// treats as already expired.
        /// </summary>
        public long ReadExpireTime()  // Return minutes since epoch
        {
            string strTimeVal = "";
            long expireTime = 0;

            if (key != null)
            {
                object value = key.GetValue(RegExpireTime);
                if(value != null)
                {
                    strTimeVal = value.ToString();
                    long.TryParse(strTimeVal, out expireTime);
                }
            }

            return expireTime;
        }

        /// <summary>
        /// Subtracts the current minute count from the stored one and floors the result at zero.
        /// For example, a stored value of 1000 with a current value of 940 gives 60, while a
        /// current value of 1010 gives 0. StoreUnlockingParams stores the current time, so straight
        /// after it this returns 0.
        /// </summary>
        public long MinutesUntilExpire()  // Return time till license is considered expired
        {
            OpenSystemRegistry(checked_keyLocation);
            long expireTime = ReadExpireTime();
            CloseSystemRegistry();

            long nowMinutes = Utilities.GetNowAsMinutes();
            expireTime -= nowMinutes;
            if (expireTime < 0)
                return 0;
            return expireTime;
        }
        
        /// <summary>
        /// Must follow an OpenSystemRegistry call; the Store* methods and several callers rely on
        /// this pairing.
        /// </summary>
        public void CloseSystemRegistry()
        {
            key.Close();
        }

        /// <summary>
        /// Writes the serial string as given; GenerateUnlockingCodeONLINE later ignores everything
        /// in it except ASCII letters and digits.
        /// </summary>
        public void StoreSerialNumber(string serialNumber)
        {
            OpenSystemRegistry(checked_keyLocation);
            key.SetValue(RegSerialNumber, serialNumber);
            CloseSystemRegistry();
        }
        /// <summary>
        /// Needs an open key; an absent value gives an empty string, which the parameterless
        /// GenerateUnlockingCode passes on.
        /// </summary>
        public string ReadSerialNumber()
        {
            string serialNumber = "";  // Default will be None
            if (key != null)
            {
                object value = key.GetValue(RegSerialNumber);
                if (value != null)
                {
                    serialNumber = value.ToString();
                }
            }

            return serialNumber;
        }
        #endregion System Registry Interface

        #region Unlocking Code Algorythms
        /// <summary>
        /// Returns a unique serial number
        /// </summary>
        /// <returns>A unique serial number</returns>
        public string GenerateSerialNumber()
        {
            // Default GUID formatting gives 36 characters: 32 lowercase hex digits in
            // dash-separated groups. GenerateUnlockingCodeONLINE strips those dashes again.
            String serialNumber = Guid.NewGuid().ToString();

            return serialNumber;
        }

        /// <summary>
        /// Turns a serial and an installation id into a 35-character code. Each serial character
        /// becomes a small integer in hex and each installation-id digit becomes one in dec. Groups
        /// of hex are summed into a 25-digit string named end, and sums over dec form a 10-digit
        /// string named unlocking. The two strings are interleaved, and the third and fourth
        /// character of each 4-character block is turned into a letter. The serial may hold at most
        /// 32 letters or digits, and the installation id needs at least two digits.
        /// </summary>
        private string GenerateUnlockingCodeONLINE(string serialNumber, string installationID)
        {
            serialNumber = serialNumber.Replace("-", "");
            int[] hex = new int[RegSerialNumberLen];
            int[] dec = new int[installationID.Length];

            int i;
            int j = 0;
            String unlockingCode = "";
            String end = "";
            String unlocking = "";

            // CONVERT SERIAL NUMBER TO INT ARRAY

            for (i = 0; i < serialNumber.Length; i++)
            {
                // Characters other than ASCII letters and digits are skipped, so dashes or spaces
                // in the serial do not shift the values.
                if ((serialNumber[i] >= '0' && serialNumber[i] <= '9') || ((serialNumber[i] >= 'a') && (serialNumber[i] <= 'z')) || ((serialNumber[i] >= 'A') && (serialNumber[i] <= 'Z')))
                {
                    if ((serialNumber[i] >= 'A') && (serialNumber[i] <= 'Z'))
                    {
                        // Letters map case-insensitively to 1 to 26 ('A' and 'a' both give 1, 'c'
                        // gives 3) and digits map to 1 to 10, so no character ever maps to 0.
                        // Slots left at 0 mean the serial was shorter than 32 characters.
                        hex[j] = ((char)serialNumber[i]) - 65 + 1;
                        j++;
                    }
                    else if ((serialNumber[i] >= 'a') && (serialNumber[i] <= 'z'))
                    {
                        hex[j] = ((char)serialNumber[i]) - 97 + 1;
                        j++;
                    }
                    else
                    {
                        hex[j] = ((char)serialNumber[i]) - 48 + 1;
                        j++;
                    }
                }
            }

            // CONVERT INSTALLATION ID TO INT ARRAY
            j = 0;
            // Only digits are kept, as 1 to 10. dec is sized to the full string, so non-digit
            // characters leave zero slots at its end, and those zero slots are what dec[last]
            // reads.
            for (i = 0; i < installationID.Length; i++)
            {
                if ((installationID[i] >= '0') && (installationID[i] <= '9'))
                {
                    dec[j] = (installationID[i]) - 48 + 1;
                    j++;
                }
            }

            // With 32 slots the loop runs for i = 0, 4, ..., 24, giving seven groups. Each group's
            // sum times 9 is at most 4*26*9 = 936, and it is padded to three digits, so end
            // reaches 21 characters here.
            for (i = 0; i < (hex.Length - 4); i += 4)
            {
                String zero = "";
                int result = (hex[i] + hex[i + 1] + hex[i + 2] + hex[i + 3]) * 9;
                if (result.ToString().Length == 3)
                    zero = result.ToString();
                else if (result.ToString().Length == 2)
                    zero = "0" + result.ToString();
                else if (result.ToString().Length == 1)
                    zero = "00" + result.ToString();

                end += zero;
            }

            // The final four slots are handled separately. They are summed in pairs, each pair at
            // most 52, and each sum is padded to two digits. This adds 4 characters, so end is
            // always exactly 25 characters long.
            int a = hex[hex.Length - 4];
            int b = hex[hex.Length - 3];
            int c = hex[hex.Length - 2];
            int d = hex[hex.Length - 1];

            int ab = a + b;
            int cd = c + d;

            String ab_ = ab.ToString();
            if (ab_.Length == 1)
                ab_ = '0' + ab_;

            String cd_ = cd.ToString();
            if (cd_.Length == 1)
                cd_ = '0' + cd_;

            end += ab_;
            end += cd_;

            int first = 0, second = 0, third = 0, fourth = 0, fifth = 0, sixth = 0;
            String firstS = "", secondS = "", thirdS = "", fourthS = "", fifthS = "";

            // Worked example for installation id "1234": dec is [2,3,4,5], so first = 14, fourth =
            // 2*15 + 5*13 = 95, fifth = (3+4+5)*17 = 204 and sixth = 2. Together these give the
            // unlocking string "1409520402".
            for (i = 0; i < dec.Length; i++)
                first += dec[i];

            // dec[last] is the array's final slot, not the final digit found, so both this line
            // and the fifth term read 0 when the id ends in a non-digit.
            second = dec[0] * 15;
            int last = dec.Length - 1;
            third = dec[last] * 13;

            fourth = second + third;
            fifth = (dec[1] + dec[last - 1] + dec[last]) * 17;

            // The loop adds up the first Length/2 - 1 entries; for a 10-digit id that is dec[0] to
            // dec[3], and for an id of up to three characters the sum is 0, which pads to "00".
            for (i = 0; i < (dec.Length / 2 - 1); i++)
                sixth += dec[i];

            // firstS is prefixed with "0" whenever its length is not 2, so a one-digit sum such as
            // 7 becomes "07".
            if (first.ToString().Length == 2)
                firstS = first.ToString();
            else
                firstS = "0" + first.ToString();

            // Pads fourth (at most 150 + 130 = 280) and fifth (at most 30*17 = 510) to three
            // digits each, so that the usual unlocking string is exactly 2+3+3+2 = 10 characters.
            if (fourth.ToString().Length == 3)
                secondS = fourth.ToString();
            else if (fourth.ToString().Length == 2)
                secondS = "0" + fourth.ToString();
            else
                secondS = "00" + fourth.ToString();

            if (fifth.ToString().Length == 3)
                thirdS = fifth.ToString();
            else if (fifth.ToString().Length == 2)
                thirdS = "0" + fifth.ToString();
            else
                thirdS = "00" + fifth.ToString();

            if (sixth.ToString().Length == 2)
                fourthS = sixth.ToString();
            else
                fourthS = "0" + sixth.ToString();

            // Its length sets the interleave count below, and each of its characters consumes two
            // characters of end.
            unlocking = firstS + secondS + thirdS + fourthS;

            // Builds triples of two end digits followed by one unlocking digit. Ten unlocking
            // digits produce 30 characters and use end[0] to end[19].
            for (i = 0; i < unlocking.Length; i++)
                unlockingCode += end[i * 2].ToString() + end[i * 2 + 1] + unlocking[i];

            // Appends end[20..24], the five end digits the interleave did not use, bringing the
            // code to 35 digits.
            fifthS = end.Substring(end.Length - 5, 5);
            unlockingCode += fifthS;

            String updatedUnlockingCode = "";

            int first_ = 0;
            int second_ = 0;

            // For 35 characters the loop runs for i = 0, 4, ..., 28, giving eight blocks. In each
            // block the last two digits d become the letter 'A' + d, so the block "1234" becomes
            // "12CD" and only letters A to J can appear.
            for (i = 0; i < unlockingCode.Length - 3; i += 4)
            {
                first_ = (unlockingCode[i + 2] - 48);
                second_ = (unlockingCode[i + 3] - 48);

                char firstC = (char)(first_ + 65);
                char secondC = (char)(second_ + 65);

                updatedUnlockingCode += unlockingCode[i].ToString() + unlockingCode[i + 1] + firstC + secondC;
            }

            // The three characters the 4-character blocks did not cover are appended unchanged, so
            // the result is 32 + 3 = 35 characters.
            updatedUnlockingCode += unlockingCode.Substring(unlockingCode.Length - 3, 3);

            return updatedUnlockingCode;
        }

        /// <summary>
        /// Returns a new string with the characters at the two positions exchanged; positions
        /// outside the string throw IndexOutOfRangeException.
        /// </summary>
        private static string SwapCharacters(string value, int position1, int position2)
        {
            char[] characters = value.ToCharArray();
            char t = characters[position1];
            characters[position1] = characters[position2];
            characters[position2] = t;
            return new string(characters);
        }

        /// <summary>
        /// Generate the unlocking code based on the serialNumber and the installationID
        /// </summary>
        /// <returns>The Unlocking Code</returns>
        public string GenerateUnlockingCode(string serialNumber, string installationID)
        {
            // Public entry point used by the registry check, the dialog path and CheckIsActiveSN's
            // instance check. The same inputs always produce the same code.
            string sResult = GenerateUnlockingCodeONLINE(serialNumber, installationID);

            return sResult;
        }

        /// <summary>
        /// Builds the expected code from the serial stored at checked_keyLocation (not from
        /// checked_serialNumber) and the current machine's installation id, and logs all three
        /// values.
        /// </summary>
        private string GenerateUnlockingCode()
        {
            OpenSystemRegistry(checked_keyLocation);
            string serialNumber = ReadSerialNumber();
            CloseSystemRegistry();

            // Installation id is the decimal text of this UInt32, the same form that the check
            // methods store in checked_installationID.
            UInt32 installationID = VSDSupport.General.GetHDSerialNumber();

            string unlockingCode = GenerateUnlockingCode(serialNumber, installationID.ToString());
            Log.InfoFormat("GenerateUnlockingCode : sn={0}, id={1}, code={2}", serialNumber, installationID, unlockingCode);

            return unlockingCode;
        }
        #endregion Unlocking Code Algorythms

        /// <summary>
        /// Opens checked_keyLocation, reads the stored code and closes the key again.
        /// </summary>
        private string ReadCurrentCode()
        {
            OpenSystemRegistry(checked_keyLocation);
            string currentUnlockingCode = ReadUnlockingCode();
            CloseSystemRegistry();

            return currentUnlockingCode;
        }

        /// <summary>
        /// Persists the product id, code and serial, and stamps the expire-time value with the
        /// current minute count. It then mirrors the product id, serial and installation id into
        /// the checked_* properties; the installation id is not written to the registry, and
        /// checked_unlockingCode is left unchanged.
        /// </summary>
        private void StoreUnlockingParams(int prodId, string serialNumber, string installationID, string unlockingCode)
        {
            OpenSystemRegistry(checked_keyLocation);
            StoreProdId(prodId);
            StoreUnlockingCode(unlockingCode);
            StoreSerialNumber(serialNumber);
            StoreExpireTime(Utilities.GetNowAsMinutes());
            CloseSystemRegistry();
            checked_productId = prodId;
            checked_serialNumber = serialNumber;
            checked_installationID = installationID;
        }

        /// <summary>
        /// Checks the registry for a valid unlocking code and returns the product id.
        /// </summary>
        /// <returns>
        /// -1 Not in the regsitry
        /// 0 NONE
        /// 1 Professional
        /// 2 Cloud
        /// 3 Pyro3
        /// 4 VSD Standard
        /// 5 VSD Pro
        /// 6 VSD LCD
        /// </returns>
        public int CheckForUnlockingCode()
        {

            // The RegSDKeyName key is checked first. Ids 3 and 4 return as soon as their code
            // matches and the online check does not reject them; ids 5 and 6 go on to the shared
            // comparison below. Otherwise the RegPyroKeyName key is read, and a mismatched code
            // there may open AskUnlockingCodeForm. A matching code is confirmed online, where an
            // unreachable server is tolerated but any other status fails. The method returns the
            // product id, or 0 on any failure or exception.
            Log.Info("Starting CheckForUnlockingCode:");

            checked_keyLocation = RegPyroKeyName;   // Default to current behavior if can't find SD Keys

            string generatedCode = "";
            IsActiveStatCodes checkStat = IsActiveStatCodes.statAllGood;
            // pyroProdId keeps the id read from the RegSDKeyName key and vsdProdId keeps the one
            // from RegPyroKeyName; vsdProdId stays at -1 unless the fallback read happens. The
            // final failure message uses both to choose which product number to report.
            int pyroProdId = -1;
            int vsdProdId = -1;
            // statNotFound serves here as the marker for "no failing status recorded" for each
            // key.
            IsActiveStatCodes pyroCheckStat = IsActiveStatCodes.statNotFound;
            IsActiveStatCodes vsdCheckStat = IsActiveStatCodes.statNotFound;

            try
            {
                // Check for NEW SD Unlocking Key
                checked_keyLocation = RegSDKeyName;   // Default to current behavior if can't find SD Keys
                OpenSystemRegistry(checked_keyLocation);
                // Opens RegSDKeyName, which checked_keyLocation was just set to, and loads its
                // stored values together with the current installation id into the checked_*
                // properties, which CheckIsActiveSN reads.
                pyroProdId = checked_productId = ReadProdId();
                checked_serialNumber = ReadSerialNumber();
                checked_installationID = VSDSupport.General.GetHDSerialNumber().ToString();
                checked_unlockingCode = ReadUnlockingCode();
                CloseSystemRegistry();
                Log.InfoFormat("CheckForUnlockingCode: Checked SD Registry and found : sn={0}, id={1}, code={2}", checked_serialNumber, checked_installationID, checked_unlockingCode);

                // if Visual Show Director
                if ((checked_productId == 3) || (checked_productId == 4) || (checked_productId == 5) || (checked_productId == 6))
                {
                    Log.InfoFormat("CheckForUnlockingCode: productId is a VSD product", checked_productId);
                    pyroProdId = checked_productId;
                    // Compare GeneratedCode with UnlockingCode
                    generatedCode = GenerateUnlockingCode();

                    // if they match
                    if (generatedCode.Equals(checked_unlockingCode))
                    {
                        Log.InfoFormat("CheckForUnlockingCode: code and generated code match");
                        // Sends the values just loaded from the RegSDKeyName key for online
                        // validation.
                        checkStat = CheckIsActiveSN();
                        // check with web to make sure ok
                        if (checkStat != IsActiveStatCodes.statAllGood)
                        {
                            // When the server cannot be reached, the product id is kept, so a
                            // machine that is offline still passes with a matching code.
                            if (checkStat == IsActiveStatCodes.statCommFailed)
                            {
                                Log.Warn("CheckForUnlockingCode: got a statCommFailed");
                            }
                            else if (checkStat != IsActiveStatCodes.statAllGood)
                            {
                                Log.WarnFormat("CheckForUnlockingCode: got a stat of {0}", checkStat);
                                // Any other non-good status clears the id to 0, which forces the
                                // RegPyroKeyName fallback below, and records the status for the
                                // final message.
                                checked_productId = 0;
                                vsdCheckStat = checkStat;
                            }
                        }
                        // If so then return ProdId
                        if ((checked_productId == 3) || (checked_productId == 4))
                        {
                            // Only ids 3 and 4 finish here. For ids 5 and 6 checked_productId
                            // stays non-zero, so the fallback read is skipped and the RegSDKeyName
                            // code is compared and checked online a second time below.
                            Log.Info("Found only a valid non-Visual ShowDirector Key");
                            return checked_productId;
                        }
                        // If Pro or LCD then roll into next check
                    }
                    else
                    {
                        Log.Info("CheckForUnlockingCode: VSD unlocking code not found/matched");
                        checked_productId = 0;
                    }
                }
                else
                {
                    Log.Info("CheckForUnlockingCode: VSD product not found");
                    checked_productId = 0;
                }

                // Reached with 0 whenever the RegSDKeyName key gave no usable licence; the
                // RegPyroKeyName values then replace all the checked_* properties, and later
                // Store* calls write to that key.
                if (checked_productId == 0)
                {
                    // Check for NEW old legacy unlocking key
                    checked_keyLocation = RegPyroKeyName;   // Change Unlocking Code location
                    OpenSystemRegistry(checked_keyLocation);
                    vsdProdId = checked_productId = ReadProdId();
                    checked_serialNumber = ReadSerialNumber();
                    checked_installationID = VSDSupport.General.GetHDSerialNumber().ToString();
                    checked_unlockingCode = ReadUnlockingCode();
                    CloseSystemRegistry();
                    Log.InfoFormat("CheckForUnlockingCode: Checked PCFX Registry and found : sn={0}, id={1}, code={2}", checked_serialNumber, checked_installationID, checked_unlockingCode);
                }

                // Compare GeneratedCode with UnlockingCode
                generatedCode = GenerateUnlockingCode();

                // if they don't match
                if (!generatedCode.Equals(checked_unlockingCode))
                {
                    // Legacy and Unmatched SD key - Compare GeneratedCode with UnlockingCode
                    Log.InfoFormat("CheckForUnlockingCode: couldn't match up an unlocking code, calling AskUnlockingCode form...");
                    // READ IN THIS UNLOCKING CODE AND PRODUCT ID AND SAVE THE REGISTRY VALUES IN THE REGISTRY
                    switch (checkStat)
                    {
                        // checkStat still holds the result of the RegSDKeyName online check, or
                        // statAllGood if that check never ran.
                        case IsActiveStatCodes.statAllGood:
                            break;
                        case IsActiveStatCodes.statCommFailed:
                            // Let them through if can't connect since new key match failed 
                            break;
                        // Any other status is shown to the user, but the method carries on to the
                        // dialog decision below instead of returning.
                        default:
                            string message = Utilities.GetIsActiveStatString(checkStat);
                            Log.WarnFormat("CheckForUnlockingCode: statCode has a problem: {0}", message);
                            MessageBox.Show(message);
                            break;
                    }

                    // Show form only if dealing with legacy Pyro unlocking code
                    if ((checked_productId == -1 && (pyroProdId != 5) && (pyroProdId != 6)) || ((checked_productId == 1) || (checked_productId == 2)))
                    {
                        // The dialog opens only when the RegPyroKeyName key has no PROD value (-1)
                        // and the RegSDKeyName id was neither 5 nor 6, or when the current id is 1
                        // or 2.
                        AskUnlockingCodeForm AskUnlockingCodeForm = new AskUnlockingCodeForm();

                        // Math.Max turns the "not in registry" -1 into 0 for the form.
                        AskUnlockingCodeForm.prodId = Math.Max(checked_productId, 0);
                        AskUnlockingCodeForm.serialNumber = checked_serialNumber;
                        AskUnlockingCodeForm.unlockingCode = checked_unlockingCode;

                        // A fresh GUID per dialog; the first 10 characters of the code generated
                        // from it and this machine's id are passed to the form as instanceUC.
                        AskUnlockingCodeForm.instanceId = System.Guid.NewGuid().ToString();
                        UInt32 installationID = VSDSupport.General.GetHDSerialNumber();
                        string newUnlockingCode = GenerateUnlockingCode(AskUnlockingCodeForm.instanceId, installationID.ToString());
                        AskUnlockingCodeForm.instanceUC = newUnlockingCode.Substring(0, 10);

                        // Modal call; nothing below runs until the user closes the form.
                        DialogResult result = AskUnlockingCodeForm.ShowDialog();
                        if (result == DialogResult.OK)
                        {
                            // Compare GeneratedCode with UnlockingCode
                            string GeneratedUnlockingCode = GenerateUnlockingCode(AskUnlockingCodeForm.textBox_SerialNumber.Text, AskUnlockingCodeForm.textBox_InstallationID.Text);
                            // The typed code must equal the code regenerated from the typed serial
                            // and installation id; the installation id used here is whatever was
                            // entered in the form.
                            if (GeneratedUnlockingCode.Equals(AskUnlockingCodeForm.textBox_UnlockingCode.Text))
                            {
                                // The list's selected index is used directly as the product id, so
                                // the list order must match the id numbering.
                                checked_productId = AskUnlockingCodeForm.lstProducts.SelectedIndex;
                                StoreUnlockingParams(AskUnlockingCodeForm.lstProducts.SelectedIndex, AskUnlockingCodeForm.textBox_SerialNumber.Text,
                                    AskUnlockingCodeForm.textBox_InstallationID.Text, AskUnlockingCodeForm.textBox_UnlockingCode.Text);
                            }
                            else
                            {
                                // A wrong code resets the checked values and returns 0, the same
                                // result as a cancelled dialog.
                                MessageBox.Show("The unlocking code is wrong. The application will exit!");
                                initCheckedValues();
                                return 0;
                            }
                        }
                        else
                        {
                            // If cancel 
                            Log.Warn("CheckForUnlockingCode: PCFX Unlock Code Form returned Cancel.");
                            initCheckedValues();
                            return 0;
                        }
                    }
                    else if((pyroProdId == 5) || (pyroProdId == 6))
                    {
                        // Ids 5 and 6 with a mismatched code return 0 without calling
                        // initCheckedValues, so the values read from the keys stay in the
                        // properties.
                        Log.InfoFormat("CheckForUnlockingCode: Need to run ShowDirector to setup registry and activate.");
                        MessageBox.Show("Run Visual Show Director to fix the activation problem.");
                        return 0;
                    }
                }
                else
                {
                    // Codes matched, so the values loaded from the key that was checked last are
                    // validated online.
                    checkStat = CheckIsActiveSN();
                    // check with web to make sure ok
                    if (checkStat != IsActiveStatCodes.statAllGood)
                    {
                        if (checkStat == IsActiveStatCodes.statCommFailed)
                        {
                            // As above, an unreachable server keeps the product id, so the method
                            // still returns it.
                            Log.Warn("CheckForUnlockingCode: PCFX CheckIsActiveSN returned statCommFailed");
                        }
                        else if (checkStat != IsActiveStatCodes.statAllGood)
                        {
                            // Any other status rejects the licence and is kept as the preferred
                            // reason in the final message.
                            checked_productId = 0;
                            pyroCheckStat = checkStat;
                            Log.WarnFormat("CheckForUnlockingCode: PCFX CheckIsActiveSN returned {0}", checkStat);
                        }
                    }
                }

                // Final rejection point for both keys: it clears state, shows one message with a
                // product number and a reason, and returns 0.
                if (checked_productId == 0)
                {
                    initCheckedValues();

                    int temp;
                    // initCheckedValues has just set checked_productId to 0, so temp is 0 whenever
                    // the fallback key held a product id, and it is the RegSDKeyName id otherwise.
                    if (vsdProdId != -1)
                        temp = checked_productId;
                    else
                        temp = pyroProdId;

                    IsActiveStatCodes tempStat;
                    // The fallback key's status takes priority. If neither status was recorded,
                    // statNotFound is passed to GetIsActiveStatString.
                    if (pyroCheckStat != IsActiveStatCodes.statNotFound)
                        tempStat = pyroCheckStat;
                    else
                        tempStat = vsdCheckStat;

                    string message = @"Unable to validate this product to run.  Product: (" + temp + ")  Reason: " + Utilities.GetIsActiveStatString(tempStat);
                    Log.WarnFormat("CheckForUnlockingCode: PCFX could not pass - reason: {0}", message);
                    System.Windows.Forms.MessageBox.Show(message);

                    return 0;
                }
            }
            catch 
            {
                initCheckedValues();
                Log.WarnFormat("Unable to validate this product to run.  Reason: Exception on Startup");
                MessageBox.Show("Unable to validate this product to run.  Reason: Exception on Startup");
                return 0;
            }

            // Reached with the validated id. This is also the route for a successful dialog entry
            // and for ids 5 and 6 whose code matched.
            Log.InfoFormat("CheckForUnlockingCode: returns {0}", checked_productId);
            return checked_productId;
        }

        /// <summary>
        /// Sends the checked_* values and a fresh instance id to the activation endpoint and parses
        /// markers out of the text reply. It returns statCommFailed when there is no response body,
        /// no ISFOUND:TRUE or no STATUS marker. It returns statNotFound when the echoed instance
        /// code is wrong, and otherwise the status digit cast to the enum. A present EXPIRE field
        /// also updates checked_expireMinutes.
        /// </summary>
        public IsActiveStatCodes CheckIsActiveSN()
        {
            Log.Info("Starting CheckIsActiveSN:");

            byte[] bData = null;
            string url;
            string postMessage;
            string responseString;
            string instanceID;

            // A new GUID on every call; the server is expected to echo the code that
            // GenerateUnlockingCode makes from it and checked_installationID.
            instanceID = GenerateSerialNumber();

            url = @"http://activation.example/showdirector/IsActive.asp";

            // The fields are joined with '&' and end in a newline; the same text goes both into
            // the query string and into the POST body.
            postMessage = "prodId=" + checked_productId
                            + "&serialNo=" + checked_serialNumber
                            + "&installationId=" + checked_installationID
                            + "&instanceId=" + instanceID + "\n";

            int nParseLoc;
            int nEndParseLoc;
            Log.Info("CheckIsActiveSN: " + url + "?" + postMessage);
            bData = GetWebResource(url + "?" + postMessage, true, postMessage);

            if (bData != null)
            {
                // The reply is decoded as ASCII and then searched for fixed markers followed by a
                // value that runs to the next '<'.
                responseString = System.Text.Encoding.ASCII.GetString(bData);

                if (responseString.Contains("ISFOUND:TRUE"))
                {
                    string generatedUnlockingCode = GenerateUnlockingCode(instanceID, checked_installationID);

                    // The tests use > 0, so a marker found at index 0 is treated as absent. A
                    // missing or empty INSTANCECODE skips the instance check instead of failing
                    // it.
                    nParseLoc = responseString.IndexOf("INSTANCECODE:");
                    if (nParseLoc > 0)
                    {
                        // 13 is the length of the marker "INSTANCECODE:", so parsing starts at the
                        // first character of the value.
                        nParseLoc += 13;  // Move past blanks
                        nEndParseLoc = responseString.IndexOf("<", nParseLoc);
                        if (nEndParseLoc > nParseLoc)
                        {
                            string expecteduUnlockingCode = responseString.Substring(nParseLoc, nEndParseLoc - nParseLoc);
                            // Do Instance Check - If not just return no go
                            if (generatedUnlockingCode != expecteduUnlockingCode)
                            {
                                Log.Warn("CheckIsActiveSN: Call to GetWebResource returned bad INSTANCECODE - returning statComFailed");
                                // The echoed code differs from the locally generated one, and the
                                // result is rejected as not found.
                                return IsActiveStatCodes.statNotFound;
                            }
                        }
                    }

                    nParseLoc = responseString.IndexOf("EXPIRE:");
                    if (nParseLoc > 0)
                    {
                        // 7 is the length of "EXPIRE:". For example, "EXPIRE:120<" gives 120,
                        // while a negative or non-numeric value stores 0.
                        nParseLoc += 7;  // Move past blanks
                        nEndParseLoc = responseString.IndexOf("<", nParseLoc);
                        if (nEndParseLoc > nParseLoc)
                        {
                            // Should have the time
                            string strTime = responseString.Substring(nParseLoc, nEndParseLoc - nParseLoc);
                            long expireMinutes = 0;
                            long.TryParse(strTime, out expireMinutes);
                            checked_expireMinutes = expireMinutes > 0 ? expireMinutes : 0;
                            Log.InfoFormat("CheckIsActiveSN: Call to GetWebResource returned ExpireMintues of {0}", checked_expireMinutes);
                        }
                    }

                    // Find and return status value
                    IsActiveStatCodes result = IsActiveStatCodes.statCommFailed;
                    // Only the single character after "STATUS:" is read, so "STATUS:3" casts 3 to
                    // the enum and a non-digit casts 0.
                    nParseLoc = responseString.IndexOf("STATUS:");
                    if (nParseLoc > 0)
                    {
                        nParseLoc += 7;  // Move past blanks
                        String status = responseString.Substring(nParseLoc, 1);
                        int tmpResult = 0;
                        int.TryParse(status, out tmpResult);
                        result = (IsActiveStatCodes)tmpResult;
                    }
                    Log.InfoFormat("CheckIsActiveSN: returning status of {0}", result);
                    return result;
                }
            }
            else
            {
                // A null from GetWebResource covers timeouts, HTTP errors, exceptions and replies
                // without a positive Content-Length.
                Log.Warn("CheckIsActiveSN: Call to GetWebResource returned NULL - returning statComFailed");
                return IsActiveStatCodes.statCommFailed;
            }

            // Reached when a body arrived but did not contain ISFOUND:TRUE.
            Log.Warn("CheckIsActiveSN: Call to GetWebResource didn't find a valid result - returning statComFailed");

            return IsActiveStatCodes.statCommFailed;
        }

        /// <summary>
        /// Sends the request and returns the response body, but only when the server declares a
        /// positive Content-Length. A reply of unknown length returns null, as does any exception,
        /// which is logged. Callers treat null as a communication failure.
        /// </summary>
        private byte[] GetWebResource(string URL, bool usePOST, string postMessage)
        {
            try
            {
                // encode the post string using the default Windows code page.
                byte[] postdata = System.Text.Encoding.GetEncoding(1252).GetBytes(postMessage);

                HttpWebRequest objRequest = (HttpWebRequest)WebRequest.Create(URL);
                // HttpWebRequest.Timeout is in milliseconds, so GetResponse and GetRequestStream
                // give up after 10 seconds.
                objRequest.Timeout = 10000;   // Setting Timeout on webpost
                objRequest.ClientCertificates = new X509CertificateCollection();

                if (usePOST)
                {
                    objRequest.Method = "POST";

                    // ContentLength has to be set before GetRequestStream is called, and it must
                    // equal the number of bytes written.
                    objRequest.ContentLength = (long)postdata.Length;
                    objRequest.ContentType = "application/x-www-form-urlencoded";

                    // get the Request stream
                    Stream myStream = objRequest.GetRequestStream();
                    // and write to it
                    myStream.Write(postdata, 0, postdata.Length);
                    // close it
                    myStream.Close();

                }
                else
                {
                    objRequest.Method = "GET";
                    objRequest.ContentLength = 0;

                }

                // GetResponse throws WebException for HTTP error statuses, which the catch below
                // turns into null.
                HttpWebResponse myResponse = (HttpWebResponse)objRequest.GetResponse();
                Stream ReceiveStream = myResponse.GetResponseStream();

                if (myResponse.ContentLength > 0)
                {
                    byte[] bData = new byte[myResponse.ContentLength];
                    int offset = 0;
                    int read;
                    // Reads repeatedly because one Read may return fewer bytes than requested; if
                    // the stream ends early, the rest of the buffer stays zero.
                    while (offset < bData.Length && (read = ReceiveStream.Read(bData, offset, bData.Length - offset)) > 0)
                        offset += read;
                    ReceiveStream.Close();

                    return bData;
                }

                return null;
            }
            catch (Exception ex)
            {
                Log.Warn("GetWebResource threw quiet exception:", ex);

                return null;
            }
        }

        /// <summary>
        /// Checks only the RegSDToolsKeyName key, where a valid licence is stored with product id
        /// 0. It returns 0 on success and -1 on any failure, the reverse of CheckForUnlockingCode's
        /// meaning for 0. No dialog appears except the message shown after an exception.
        /// </summary>
        public int CheckForToolsUnlockingCode()
        {

            Log.Info("Starting CheckForToolsUnlockingCode:");

            checked_keyLocation = RegPyroKeyName;   // Default to current behavior if can't find SD Keys

            string generatedCode = "";
            IsActiveStatCodes checkStat = IsActiveStatCodes.statAllGood;

            // Check for NEW SD Unlocking Key
            try
            {
            checked_keyLocation = RegSDToolsKeyName;   // Default to current behavior if can't find SD Keys
            OpenSystemRegistry(checked_keyLocation);
            // The same read sequence as the main check, but aimed at RegSDToolsKeyName. The
            // checked_* properties, including checked_keyLocation, keep these values after the
            // method returns.
            checked_productId = ReadProdId();
            checked_serialNumber = ReadSerialNumber();
            checked_installationID = VSDSupport.General.GetHDSerialNumber().ToString();
            checked_unlockingCode = ReadUnlockingCode();
            CloseSystemRegistry();
            Log.InfoFormat("CheckForUnlockingCode: Checked SD Registry and found : sn={0}, id={1}, code={2}", checked_serialNumber, checked_installationID, checked_unlockingCode);

            // if TOOLS check was SUCCESSFUL (note, we check still for ANY product, but are only concerned with a SD Tools product here since this isn't SD - the PN will be set to 0)
            if (checked_productId == 0)
            {
                // The only path that can succeed is a stored id of exactly 0.
                Log.InfoFormat("CheckForUnlockingCode: productId is a VSD product", checked_productId);
                       
                // Compare GeneratedCode with UnlockingCode
                generatedCode = GenerateUnlockingCode();

                // if they match
                if (generatedCode.Equals(checked_unlockingCode))
                {
                    Log.InfoFormat("CheckForUnlockingCode: code and generated code match");
                    // An unreachable server still lets the id stay 0 and return success below; any
                    // other non-good status turns it into -1.
                    checkStat = CheckIsActiveSN();
                    // check with web to make sure ok
                    if (checkStat != IsActiveStatCodes.statAllGood)
                    {
                        if (checkStat == IsActiveStatCodes.statCommFailed)
                        {
                            Log.Warn("CheckForUnlockingCode: got a statCommFailed");
                        }
                        else if (checkStat != IsActiveStatCodes.statAllGood)
                        {
                            Log.WarnFormat("CheckForUnlockingCode: got a stat of {0}", checkStat);
                            // The failure status itself is not kept, so the caller only ever sees
                            // -1.
                            checked_productId = -1;
                        }
                    }
                    // is they match and are valid then return unsuspended
                    if (checked_productId == 0)
                    {
                        // Success exit: the code matched and the status was good or unreachable.
                        Log.InfoFormat("Found only a valid SDTools Key");
                        return checked_productId;
                    }
                }
                else
                {
                    Log.Info("CheckForToolsUnlockingCode: VSD unlocking code not found/matched");
                    // A mismatched or missing code fails without any online call.
                    checked_productId = -1;
                }
                
            }
            else
            {
                Log.Info("CheckForToolsUnlockingCode: VSD product not found");

                // Any stored id other than 0, including the -1 for a missing value, is a failure.
                checked_productId = -1;
            }

            } catch {
                // An exception returns -1, consistent with this method's failure value.
                initCheckedValues();
                Log.WarnFormat("Unable to validate this product to run.  Reason: Exception on Startup");
                MessageBox.Show("Unable to validate this product to run.  Reason: Exception on Startup");
                return -1;
            }

            // Every path that reaches this line has set checked_productId to -1, so it returns the
            // failure value.
            Log.InfoFormat("CheckForToolsUnlockingCode: returns {0}", checked_productId);
            return checked_productId;
        }

        /// <summary>
        /// Same structure as CheckForToolsUnlockingCode, but it reads RegSDControlKeyName and
        /// accepts only product id 7. It returns 7 on success and -1 for a wrong id, a mismatched
        /// code, a rejected status or an exception.
        /// </summary>
        public int CheckForSDControlUnlockingCode()
        {

            Log.Info("Starting CheckForSDControlUnlockingCode:");

            checked_keyLocation = RegPyroKeyName;   // Default to current behavior if can't find SD Keys

            string generatedCode = "";
            IsActiveStatCodes checkStat = IsActiveStatCodes.statAllGood;

            // Check for NEW SD Unlocking Key
            try
            {
                checked_keyLocation = RegSDControlKeyName;   // Default to current behavior if can't find SD Keys
                OpenSystemRegistry(checked_keyLocation);
                // The id is read from the RegSDControlKeyName key, and only 7 continues to the
                // code comparison.
                checked_productId = ReadProdId();
                checked_serialNumber = ReadSerialNumber();
                checked_installationID = VSDSupport.General.GetHDSerialNumber().ToString();
                checked_unlockingCode = ReadUnlockingCode();
                CloseSystemRegistry();
                Log.InfoFormat("CheckForSDControlUnlockingCode: Checked SD Registry and found : sn={0}, id={1}, code={2}", checked_serialNumber, checked_installationID, checked_unlockingCode);

                // if SDControl check was SUCCESSFUL (note, we check still for ANY product, but are only concerned with a SD Tools product here since this isn't SD - the PN will be set to 0)
                if (checked_productId == 7)
                {
                    // From here on, checked_productId is 7 and GenerateUnlockingCode reads the
                    // serial from RegSDControlKeyName.
                    Log.InfoFormat("CheckForSDControlUnlockingCode: productId is a VSD product", checked_productId);

                    // Compare GeneratedCode with UnlockingCode
                    generatedCode = GenerateUnlockingCode();

                    // if they match
                    if (generatedCode.Equals(checked_unlockingCode))
                    {
                        Log.InfoFormat("CheckForSDControlUnlockingCode: code and generated code match");
                        // As in the Tools check, an unreachable server keeps 7 and any other
                        // non-good status gives -1.
                        checkStat = CheckIsActiveSN();
                        // check with web to make sure ok
                        if (checkStat != IsActiveStatCodes.statAllGood)
                        {
                            if (checkStat == IsActiveStatCodes.statCommFailed)
                            {
                                Log.Warn("CheckForSDControlUnlockingCode: got a statCommFailed");
                            }
                            else if (checkStat != IsActiveStatCodes.statAllGood)
                            {
                                Log.WarnFormat("CheckForSDControlUnlockingCode: got a stat of {0}", checkStat);
                                checked_productId = -1;
                            }
                        }
                        // is they match and are valid then return unsuspended
                        if (checked_productId == 7)
                        {
                            // Success exit; the key's values stay in the checked_* properties for
                            // later calls.
                            Log.InfoFormat("Found only a valid SDControl Key");
                            return checked_productId;
                        }
                    }
                    else
                    {
                        Log.Info("CheckForSDControlUnlockingCode: VSD unlocking code not found/matched");
                        // A mismatched or missing code fails without contacting the server.
                        checked_productId = -1;
                    }

                }
                else
                {
                    Log.Info("CheckForSDControlUnlockingCode: VSD product not found");

                    // Any stored id other than 7 fails, including -1 for a missing value and 0.
                    checked_productId = -1;
                }

            }
            catch
            {
                // An exception clears state, informs the user and returns -1.
                initCheckedValues();
                Log.WarnFormat("Unable to validate this product to run.  Reason: Exception on Startup");
                MessageBox.Show("Unable to validate this product to run.  Reason: Exception on Startup");
                return -1;
            }

            // Only reached after a failure, because success returns 7 earlier, so this always
            // returns -1.
            Log.InfoFormat("CheckForSDControlUnlockingCode: returns {0}", checked_productId);
            return checked_productId;
        }

    }

}
