/*
 * Holds one fingerprint submission's state: its keys, the capture and send timestamps, two finger
 * codes with their BMP and WSQ file paths, error details and hit counts. Newtonsoft.Json reads and
 * writes the private fields under their JsonProperty names. A field can be renamed without
 * changing its stored JSON key as long as the attribute string stays the same. Each flag is
 * changed through a get/set pair. setResponseComplete also clears the pending flag, and
 * getStringForStatus turns a status value into the text the list shows.
 */
using System;
using Newtonsoft.Json;
using Java.IO;
using Java.Lang;

namespace SymeVio
{
    public class Transaction : Java.Lang.Object
    {
        /// <summary>
        /// The record stores flags and counts, not one of these values. The list adapter picks a
        /// status from those flags and counts, and getStringForStatus turns it into text.
        /// </summary>
        public enum TransactionStatus
        {
            WaitingToSend,
            WaitingForResponse,
            Hit,
            PossibleHit,
            NewHit,
            NoHit,
            Sending,
            Error,
            Unknown,
            Complete
        }

        /// <summary>
        /// While this is false the list shows only Error or Waiting to Send.
        /// </summary>
        [JsonProperty("m_bSent")]
        private bool m_bSent = false;

        [JsonProperty("m_sKey")]
        private string m_sKey = "";

        [JsonProperty("m_sSearchKey")]
        private string m_sSearchKey = "";

        /// <summary>
        /// The list puts a " ! " prefix on Hit and Possible Hit text when this is set.
        /// </summary>
        [JsonProperty("m_bNewHit")]
        private bool m_bNewHit = false;

        /// <summary>
        /// The list treats either this flag or a cleared pending flag as a finished response.
        /// </summary>
        [JsonProperty("m_bResponseComplete")]
        private bool m_bResponseComplete = false;

        /// <summary>
        /// This starts true, and setResponseComplete(true) clears it. The list treats a sent record
        /// that is no longer pending as answered, even if the response-complete flag is still
        /// false.
        /// </summary>
        [JsonProperty("m_bPending")]
        private bool m_bPending = true;

        /// <summary>
        /// MinValue marks a time not yet recorded; the date column formats it like any other value.
        /// </summary>
        [JsonProperty("m_dDTCaptured")]
        private DateTime m_dDTCaptured = DateTime.MinValue;

        [JsonProperty("m_sMoniker")]
        private string m_sMoniker = "";

        [JsonProperty("m_sDescription")]
        private string m_sDescription = "";

        [JsonProperty("m_sAssociationFrontViewFileName")]
        private string m_sAssociationFrontViewFileName = "";

        [JsonProperty("m_sName")]
        private string m_sName = "";

        [JsonProperty("m_dDTSendStart")]
        private DateTime m_dDTSendStart = DateTime.MinValue;

        [JsonProperty("m_dDTSendComplete")]
        private DateTime m_dDTSendComplete = DateTime.MinValue;

        [JsonProperty("m_dDTResponse")]
        private DateTime m_dDTResponse = DateTime.MinValue;

        [JsonProperty("m_dDTResponseComplete")]
        private DateTime m_dDTResponseComplete = DateTime.MinValue;

        /// <summary>
        /// This finger code is turned into a label through getStringForFinger.
        /// </summary>
        [JsonProperty("m_iFinger1")]
        private int m_iFinger1 = 0;

        [JsonProperty("m_sFinger1FileNameBMP")]
        private string m_sFinger1FileNameBMP = "";

        [JsonProperty("m_sFinger1FileNameWSQ")]
        private string m_sFinger1FileNameWSQ = "";

        [JsonProperty("m_iFinger2")]
        private int m_iFinger2 = 0;

        [JsonProperty("m_sFinger2FileNameBMP")]
        private string m_sFinger2FileNameBMP = "";

        [JsonProperty("m_sFinger2FileNameWSQ")]
        private string m_sFinger2FileNameWSQ = "";

        /// <summary>
        /// In the list this outranks every hit or response state, whether or not the record was
        /// sent.
        /// </summary>
        [JsonProperty("m_bError")]
        private bool m_bError = false;

        [JsonProperty("m_sErrorMsg")]
        private string m_sErrorMsg = "";

        /// <summary>
        /// Any nonzero value shows Hit, whatever the possible-hit count is.
        /// </summary>
        [JsonProperty("m_iNumHits")]
        private int m_iNumHits = 0;

        /// <summary>
        /// This count only matters when the hit count is zero; a nonzero value then shows Possible
        /// Hit.
        /// </summary>
        [JsonProperty("m_iNumPossibleHits")]
        private int m_iNumPossibleHits = 0;

        /// <summary>
        /// This field is private and has no JsonProperty, so Newtonsoft.Json skips it by default.
        /// The image is not serialized and is null after a record is loaded.
        /// </summary>
        private byte[] m_oHitImage = null;

        /// <summary>
        /// Newtonsoft.Json can build the record through this parameterless constructor before
        /// filling its fields. Any field missing from the JSON keeps the default set above.
        /// </summary>
        public Transaction()
        {
        }

        /// <summary>
        /// Compares the file's absolute path, ignoring case, against both fingers' BMP and WSQ
        /// paths. A path still holding the empty default never matches a real absolute path, and a
        /// null file throws.
        /// </summary>
        public bool isFileInTransaction(File oFile)
        {
            return oFile.AbsolutePath.Equals(m_sFinger1FileNameWSQ, StringComparison.InvariantCultureIgnoreCase) || oFile.AbsolutePath.Equals(m_sFinger1FileNameBMP, StringComparison.InvariantCultureIgnoreCase) || oFile.AbsolutePath.Equals(m_sFinger2FileNameWSQ, StringComparison.InvariantCultureIgnoreCase) || oFile.AbsolutePath.Equals(m_sFinger2FileNameBMP, StringComparison.InvariantCultureIgnoreCase);
        }

        public void setKey(string value)
        {
            m_sKey = value;
        }

        public string getKey()
        {
            return m_sKey;
        }

        public string getSearchKey()
        {
            return m_sSearchKey;
        }

        public void setSearchKey(string value)
            {
            m_sSearchKey = value;
        }

        public void setSent(bool value)
        {
            m_bSent = value;
        }

        public bool getSent()
        {
            return m_bSent;
        }

        public void setNewHit(bool value)
        {
            m_bNewHit = value;
        }

        public bool getNewHit()
        {
            return m_bNewHit;
        }

        /// <summary>
        /// Passing true also clears pending. Passing false leaves pending unchanged, so the record
        /// stays non-pending until setPending(true) is called.
        /// </summary>
        public void setResponseComplete(bool value)
        {
            m_bResponseComplete = value;
            if (m_bResponseComplete)
            {
                m_bPending = false;
            }
        }

        public bool getResponseComplete()
        {
            return m_bResponseComplete;
        }
        
        /// <summary>
        /// The result depends only on the argument, not on this record's fields. A value with no
        /// case, such as Unknown, keeps the initial text "Unknown". Complete maps to "Prints Sent",
        /// which the list uses when results are not returned to the device.
        /// </summary>
        public string getStringForStatus(Transaction.TransactionStatus oStatus)
        {
            string sStatus = "Unknown";
            switch (oStatus)
            {
                case Transaction.TransactionStatus.WaitingToSend:
                    {
                        sStatus = "Waiting to Send";
                        break;
                    }
                case Transaction.TransactionStatus.WaitingForResponse:
                    {
                        sStatus = "Waiting for Response";
                        break;
                    }
                case Transaction.TransactionStatus.Hit:
                    {
                        sStatus = "Hit";
                        break;
                    }
                case Transaction.TransactionStatus.PossibleHit:
                    {
                        sStatus = "Possible Hit";
                        break;
                    }
                case Transaction.TransactionStatus.NewHit:
                    {
                        sStatus = "New Hit";
                        break;
                    }
                case Transaction.TransactionStatus.NoHit:
                    {
                        sStatus = "No Hit";
                        break;
                    }
                case Transaction.TransactionStatus.Sending:
                    {
                        sStatus = "Sending";
                        break;
                    }
                case Transaction.TransactionStatus.Error:
                    {
                        sStatus = "Error";
                        break;
                    }
                case Transaction.TransactionStatus.Complete:
                    {
                        sStatus = "Prints Sent";
                        break;
                    }
            }
            return sStatus;
        }

        public void setPending(bool value)
        {
            m_bPending = value;
        }

        public bool getPending()
        {
            return m_bPending;
        }

        public DateTime getDTCaptured()
        {
            return m_dDTCaptured;
        }

        public void setDTCaptured(DateTime value)
        {
            m_dDTCaptured = value;
        }

        public string getMoniker()
        {
            return m_sMoniker;
        }

        public void setMoniker(string value)
        {
            m_sMoniker = value;
        }

        /// <summary>
        /// Falls back to the moniker when the name is null or empty. For example, an empty name
        /// with a moniker set returns the moniker.
        /// </summary>
        public string getName()
        {
            if (string.IsNullOrEmpty(m_sName))
            {
                return m_sMoniker;
            }
            return m_sName;
        }

        public void setName(string value)
        {
            m_sName = value;
        }

        public string getDescription()
        {
            return m_sDescription;
        }

        public void setDescription(string value)
        {
            m_sDescription = value;
        }

        public string getAssociationFrontViewFileName()
        {
            return m_sAssociationFrontViewFileName;
        }

        public void setAssociationFrontViewFileName(string value)
        {
            m_sAssociationFrontViewFileName = value;
        }

        public DateTime getDTSendStart()
        {
            return m_dDTSendStart;
        }

        public void setDTSendStart(DateTime value)
        {
            m_dDTSendStart = value;
        }

        public DateTime getDTSendComplete()
        {
            return m_dDTSendComplete;
        }

        public void setDTSendComplete(DateTime value)
        {
            m_dDTSendComplete = value;
        }

        public DateTime getDTResponse()
        {
            return m_dDTResponse;
        }

        public void setDTResponse(DateTime value)
        {
            m_dDTResponse = value;
        }

        public DateTime getDTResponseComplete()
        {
            return m_dDTResponseComplete;
        }

        public void setDTResponseComplete(DateTime value)
        {
            m_dDTResponseComplete = value;
        }

        public int getFinger1()
        {
            return m_iFinger1;
        }

        public void setFinger1(int value)
        {
            m_iFinger1 = value;
        }

        public string getFinger1FileNameBMP()
        {
            return m_sFinger1FileNameBMP;
        }

        public void setFinger1FileNameBMP(string value)
        {
            m_sFinger1FileNameBMP = value;
        }

        public string getFinger1FileNameWSQ()
        {
            return m_sFinger1FileNameWSQ;
        }

        public void setFinger1FileNameWSQ(string value)
        {
            m_sFinger1FileNameWSQ = value;
        }

        public int getFinger2()
        {
            return m_iFinger2;
        }

        public void setFinger2(int value)
        {
            m_iFinger2 = value;
        }

        public string getFinger2FileNameBMP()
        {
            return m_sFinger2FileNameBMP;
        }

        public void setFinger2FileNameBMP(string value)
        {
            m_sFinger2FileNameBMP = value;
        }

        public string getFinger2FileNameWSQ()
        {
            return m_sFinger2FileNameWSQ;
        }

        public void setFinger2FileNameWSQ(string value)
        {
            m_sFinger2FileNameWSQ = value;
        }

        public bool getError()
        {
            return m_bError;
        }

        public void setError(bool value)
        {
            m_bError = value;
        }

        public string getErrorMsg()
        {
            return m_sErrorMsg;
        }

        public void setErrorMsg(string value)
        {
            m_sErrorMsg = value;
        }

        public int getNumHits()
        {
            return m_iNumHits;
        }

        public void setNumHits(int value)
        {
            m_iNumHits = value;
        }

        public int getNumPossibleHits()
        {
            return m_iNumPossibleHits;
        }

        public void setNumPossibleHits(int value)
        {
            m_iNumPossibleHits = value;
        }

        /// <summary>
        /// Delegates to Common.getFingerLabel; iFinger does not have to be one of this record's two
        /// fingers.
        /// </summary>
        public string getStringForFinger(int iFinger)
        {
            return Common.getFingerLabel(iFinger);
        }

        /// <summary>
        /// Stores the array reference as given, and it is kept only in memory.
        /// </summary>
        public void setHitImage(byte[] oImage)
        {
            m_oHitImage = oImage;
        }

        public byte[] getHitImage()
        {
            return m_oHitImage;
        }
    }
}
