/*
 * Declares two enumerations of numeric codes, one for data types and one for date patterns. In
 * each, undefined is zero and every other member occupies its own single bit, so no two members
 * share a bit.
 */
namespace Aras.I18NUtils
{
    /// <summary>
    /// Members past color_ (0x8000) need more than 16 bits, so these codes fit only a field of at
    /// least 19 bits.
    /// </summary>
    internal enum InnovatorDataTypes
    {
        undefined = 0x0000, /* 0000 0000 0000 0000 */
        string_ = 0x0001,   /* 0000 0000 0000 0001 */
        text_ = 0x0002,     /* 0000 0000 0000 0010 */
        integer_ = 0x0004,  /* 0000 0000 0000 0100 */
        float_ = 0x0008,    /* 0000 0000 0000 1000 */
        decimal_ = 0x0010,  /* 0000 0000 0001 0000 */
        boolean_ = 0x0020,  /* 0000 0000 0010 0000 */
        date_ = 0x0040,     /* 0000 0000 0100 0000 */
        image_ = 0x0080,    /* 0000 0000 1000 0000 */
        md5_ = 0x0100,      /* 0000 0001 0000 0000 */
        sequence_ = 0x0200,   /* 0000 0010 0000 0000 */
        item_ = 0x0400,     /* 0000 0100 0000 0000 */
        list_ = 0x0800,     /* 0000 1000 0000 0000 */
        filter_list_ = 0x1000,  /* 0001 0000 0000 0000 */
        color_list_ = 0x2000,  /* 0010 0000 0000 0000 */
        color_ = 0x4000,  /* 0100 0000 0000 0000 */
        federated_ = 0x8000,  /* 1000 0000 0000 0000 */
        formatted_text_ = 0x00010000,  /* 0001 0000 0000 0000 0000 */
        foreign_ = 0x00020000,  /* 0010 0000 0000 0000 0000 */
        ml_string_ = 0x00040000  /* 0100 0000 0000 0000 0000 */
    }

    /// <summary>
    /// Only the low four bits are used, one per pattern, from short_date (1) to long_date_time (8).
    /// </summary>
    internal enum InnovatorDatePatterns
    {
        undefined = 0x00,	/* 0000 0000 */
        short_date = 0x01,	/* 0000 0001 */
        short_date_time = 0x02,	/* 0000 0010 */
        long_date = 0x04,	/* 0000 0100 */
        long_date_time = 0x08	/* 0000 1000 */
    }
}
