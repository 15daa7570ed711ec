namespace TalriTro
{
    /// <summary>
    /// The pdf合法性验证失败的原因
    /// </summary>
    public enum PDFSuspectType
    {
        /// <summary>
        /// Incremental Save Attack，后面添加其他东西/内容
        /// </summary>
        ISA,

        /// <summary>
        /// Signature Wrapping Attack，签名后修改文件但依然有效
        /// </summary>
        SWA,

        /// <summary>
        /// Values below list ways a PDF can fail validation; only the first two are described.
        /// </summary>
        Hide,

        Replace,

        HideAndReplace
    }

    /// <summary>
    /// pdf签名验证后的状态
    /// </summary>
    public enum PdfSignatureValidity
    {
        /// <summary>
        /// Integrity验证成功
        /// 
        /// 文件完整性验证有效
        /// </summary>
        Integrity,

        /// <summary>
        /// 签章人验证成功
        /// </summary>
        SignerValidity,

        /// <summary>
        /// 打时间戳验证成功
        /// </summary>
        TSAValidity
    }


}
