/*
 * Holds the details of one PDF signature as a plain mutable record: signer, algorithms, timestamp,
 * permission flags and a map of validity results keyed by PdfSignatureValidity. Every property
 * reads or writes its field directly, with no checks, so values stay exactly as callers store
 * them. The only logic is in the constructor, which marks both dates as undefined, and in the
 * three validity methods, which read, replace or extend the shared dictionary.
 */
namespace TalriTro {
  
  
  public class PdfSignatureInfo {
    
    private string signatureName;
    
    private bool isTsp;
    
    /// <summary>
    /// The constructor leaves this at 0 until a caller assigns it. The string and array fields
    /// likewise stay null, and the flags stay false.
    /// </summary>
    private int page;
    
    /// <summary>
    /// Stored and returned as the same array reference, so changing an element through Position
    /// changes this object. The two certificate byte arrays behave the same way.
    /// </summary>
    private float[] position;
    
    private string digestAlgorithm;
    
    private string encryptionAlgorithm;
    
    private string filterSubtype;
    
    private string signerName;
    
    private byte[] signerCertificate;
    
    private string location;
    
    private string reason;
    
    private string contactInfo;
    
    private bool isCertification;
    
    private System.DateTime signDate;
    
    private System.DateTime timestampDate;
    
    private string timestampService;
    
    private byte[] tsaCertificate;
    
    private bool isFillInAllowed;
    
    private bool isAnnotationsAllowed;
    
    private bool coverWholeDocument;
    
    /// <summary>
    /// Created with the instance, so AddSignatureValidity works on a new object without a prior
    /// SetSignatureValidity call.
    /// </summary>
    private System.Collections.Generic.Dictionary<PdfSignatureValidity, string> signatureValidity = new System.Collections.Generic.Dictionary<PdfSignatureValidity, string>();
    
    public PdfSignatureInfo() {
      // Both dates start as the iText undefined-timestamp constant rather than DateTime's default,
      // so callers can compare against TimestampConstants.UNDEFINED_TIMESTAMP_DATE to tell that a
      // date was never set.
      this.SignDate = iText.Signatures.TimestampConstants.UNDEFINED_TIMESTAMP_DATE;
      this.TimestampDate = iText.Signatures.TimestampConstants.UNDEFINED_TIMESTAMP_DATE;
    }
    
    public System.Collections.Generic.Dictionary<PdfSignatureValidity, string> SignatureValidity {
      get {
        return this.signatureValidity;
      }
      // Private, so outside code can swap the whole map only through SetSignatureValidity. The
      // public getter still returns the live dictionary, so callers can add or remove entries
      // directly.
      private set {
        this.signatureValidity = value;
      }
    }
    
    public string SignatureName {
      get {
        return this.signatureName;
      }
      set {
        this.signatureName = value;
      }
    }
    
    public bool IsTsp {
      get {
        return this.isTsp;
      }
      set {
        this.isTsp = value;
      }
    }
    
    public int Page {
      get {
        return this.page;
      }
      set {
        this.page = value;
      }
    }
    
    public float[] Position {
      get {
        return this.position;
      }
      set {
        this.position = value;
      }
    }
    
    public string DigestAlgorithm {
      get {
        return this.digestAlgorithm;
      }
      set {
        this.digestAlgorithm = value;
      }
    }
    
    public string EncryptionAlgorithm {
      get {
        return this.encryptionAlgorithm;
      }
      set {
        this.encryptionAlgorithm = value;
      }
    }
    
    public string FilterSubtype {
      get {
        return this.filterSubtype;
      }
      set {
        this.filterSubtype = value;
      }
    }
    
    public string SignerName {
      get {
        return this.signerName;
      }
      set {
        this.signerName = value;
      }
    }
    
    public byte[] SignerCertificate {
      get {
        return this.signerCertificate;
      }
      set {
        this.signerCertificate = value;
      }
    }
    
    public string Location {
      get {
        return this.location;
      }
      set {
        this.location = value;
      }
    }
    
    public string Reason {
      get {
        return this.reason;
      }
      set {
        this.reason = value;
      }
    }
    
    public string ContactInfo {
      get {
        return this.contactInfo;
      }
      set {
        this.contactInfo = value;
      }
    }
    
    public bool IsCertification {
      get {
        return this.isCertification;
      }
      set {
        this.isCertification = value;
      }
    }
    
    public System.DateTime SignDate {
      get {
        return this.signDate;
      }
      set {
        this.signDate = value;
      }
    }
    
    public System.DateTime TimestampDate {
      get {
        return this.timestampDate;
      }
      set {
        this.timestampDate = value;
      }
    }
    
    public string TimestampService {
      get {
        return this.timestampService;
      }
      set {
        this.timestampService = value;
      }
    }
    
    public byte[] TSACertificate {
      get {
        return this.tsaCertificate;
      }
      set {
        this.tsaCertificate = value;
      }
    }
    
    public bool IsFillInAllowed {
      get {
        return this.isFillInAllowed;
      }
      set {
        this.isFillInAllowed = value;
      }
    }
    
    public bool IsAnnotationsAllowed {
      get {
        return this.isAnnotationsAllowed;
      }
      set {
        this.isAnnotationsAllowed = value;
      }
    }
    
    public bool CoverWholeDocument {
      get {
        return this.coverWholeDocument;
      }
      set {
        this.coverWholeDocument = value;
      }
    }
    
    /// <summary>
    /// Returns the same dictionary object as the property, not a copy.
    /// </summary>
    public System.Collections.Generic.Dictionary<PdfSignatureValidity, string> GetSignatureValidity() {
      return this.SignatureValidity;
    }
    
    /// <summary>
    /// Keeps the caller's dictionary itself, so later changes made by either side are seen by both.
    /// Entries added before this call are no longer reachable here.
    /// </summary>
    public void SetSignatureValidity(System.Collections.Generic.Dictionary<PdfSignatureValidity, string> vals) {
      this.SignatureValidity = vals;
    }
    
    public void AddSignatureValidity(PdfSignatureValidity val, string msg) {
      // Dictionary.Add throws ArgumentException when the key already has a message, so each
      // validity value can be recorded only once. Replacing an existing message needs the indexer
      // on the dictionary returned by GetSignatureValidity.
      this.SignatureValidity.Add(val, msg);
    }
  }
}
