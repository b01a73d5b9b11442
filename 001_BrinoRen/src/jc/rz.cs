/*
 * Serves a fixed set of text entries stored as UTF-8 in one byte array, decoding each entry only
 * when it is first requested. awl holds the encoded bytes of all entries end to end, and awm holds
 * one cache slot per entry, null until that entry is first read. Each public accessor is bound to
 * a constant slot index, byte offset and byte length. It returns its slot if the slot is set, and
 * otherwise calls awn, which decodes the range, fills the slot and returns the text. Both arrays
 * must be assigned before any accessor runs, because each accessor indexes awm at once.
 */
using System.Runtime.InteropServices;

namespace jc;


[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal partial class rz
{
    /// <summary>
    /// Encoded bytes of every entry, placed back to back with no separators or length prefixes, so
    /// the offset and length constants in the accessors are the only map into it. The range read by
    /// hK ends at 14128 + 9 = 14137, the highest end used here, so the array needs at least 14137
    /// bytes or that call throws.
    /// </summary>
    internal static byte[] awl;
    /// <summary>
    /// Decoded strings indexed by accessor slot, where null means the entry has not been decoded
    /// yet. Slot 428 is the highest index used, so the array needs at least 429 elements. The null
    /// test treats an empty string as a cached value, so the empty entry returned by e() is decoded
    /// once and then served from here like any other.
    /// </summary>
    internal static string[] awm;

    /// <summary>
    /// Decodes length bytes of awl starting at offset and records the result in slot index; this is
    /// the only place shown that makes a slot non-null. Length counts bytes, not characters: a
    /// 29-byte range yields 29 chars only if every byte is ASCII, and fewer when it holds
    /// multi-byte sequences. Encoding.UTF8 replaces malformed bytes with U+FFFD instead of
    /// throwing, so an offset that splits a character produces replacement characters rather than
    /// an error.
    /// </summary>
    static string awn(int index, int offset, int length)
    {
        // If offset plus length runs past the end of awl, GetString throws
        // ArgumentOutOfRangeException here, before the slot is touched. A failed call therefore
        // leaves the slot null, and the next call tries to decode again.
        string value = System.Text.Encoding.UTF8.GetString(awl, offset, length);
        // Storing the text before returning lets later calls skip decoding and get back this same
        // string instance. If two threads miss the same slot at once, both decode and both write.
        // While awl is unchanged the two strings are equal, so the last write to land still leaves
        // the same text in the slot.
        awm[index] = value;
        return value;
    }


    /// <summary>
    /// The entry at slot 0 covers bytes 0 through 28. The next accessor, a(), begins at 0 + 29 =
    /// 29, and the entries traced below follow the same rule: each offset is the previous offset
    /// plus the previous length. Resizing one entry therefore means shifting the offset of every
    /// entry after it, or neighbouring ranges will overlap or leave gaps.
    /// </summary>
    public static string A()
    {
        // The slot number tested here and the one passed to awn must match. If they differed, the
        // result would be stored in one slot while the other is tested, and the bytes would be
        // decoded again on every call.
        return awm[0] ?? awn(0, 0, 29);
    }


    /// <summary>
    /// Bytes 29 through 82; B() starts at 29 + 54 = 83.
    /// </summary>
    public static string a()
    {
        return awm[1] ?? awn(1, 29, 54);
    }


    /// <summary>
    /// Bytes 83 through 102, handing on to b() at 83 + 20 = 103, which reads 15 bytes and hands on
    /// to C() at 118.
    /// </summary>
    public static string B()
    {
        return awm[2] ?? awn(2, 83, 20);
    }


    public static string b()
    {
        return awm[3] ?? awn(3, 103, 15);
    }


    public static string C()
    {
        // Slot 4 reads bytes 118 through 133. c() then reads 29 bytes from 134 to 162, and D()
        // starts at 163.
        return awm[4] ?? awn(4, 118, 16);
    }


    public static string c()
    {
        return awm[5] ?? awn(5, 134, 29);
    }


    public static string D()
    {
        return awm[6] ?? awn(6, 163, 20);
    }


    public static string d()
    {
        return awm[7] ?? awn(7, 183, 21);
    }


    /// <summary>
    /// Bytes 204 through 211. The next offset, 204 + 8 = 212, is shared by e() and F() because e()
    /// reads no bytes.
    /// </summary>
    public static string E()
    {
        return awm[8] ?? awn(8, 204, 8);
    }


    /// <summary>
    /// The zero-length range at 212 makes GetString return an empty string, which is stored in slot
    /// 9. Because the empty string is not null, the second call returns it from the cache without
    /// calling awn.
    /// </summary>
    public static string e()
    {
        return awm[9] ?? awn(9, 212, 0);
    }


    /// <summary>
    /// Starts at 212, the same offset as e(), and reads 100 bytes through 311, so f() begins at
    /// 312.
    /// </summary>
    public static string F()
    {
        return awm[10] ?? awn(10, 212, 100);
    }


    /// <summary>
    /// Four bytes, 312 through 315; G() follows at 312 + 4 = 316.
    /// </summary>
    public static string f()
    {
        return awm[11] ?? awn(11, 312, 4);
    }


    public static string G()
    {
        return awm[12] ?? awn(12, 316, 9);
    }


    public static string g()
    {
        return awm[13] ?? awn(13, 325, 6);
    }


    public static string H()
    {
        return awm[14] ?? awn(14, 331, 4);
    }


    /// <summary>
    /// Bytes 335 through 375; I() starts at 335 + 41 = 376 and covers 39 bytes up to 414.
    /// </summary>
    public static string h()
    {
        return awm[15] ?? awn(15, 335, 41);
    }


    public static string I()
    {
        return awm[16] ?? awn(16, 376, 39);
    }


    public static string i()
    {
        return awm[17] ?? awn(17, 415, 8);
    }


    public static string J()
    {
        return awm[18] ?? awn(18, 423, 7);
    }


    public static string j()
    {
        return awm[19] ?? awn(19, 430, 7);
    }


    /// <summary>
    /// Slot 20 spans bytes 437 through 482, so k() starts at 437 + 46 = 483.
    /// </summary>
    public static string K()
    {
        return awm[20] ?? awn(20, 437, 46);
    }


    public static string k()
    {
        return awm[21] ?? awn(21, 483, 13);
    }


    /// <summary>
    /// An 87-byte range, 496 through 582; l() picks up at 583.
    /// </summary>
    public static string L()
    {
        return awm[22] ?? awn(22, 496, 87);
    }


    public static string l()
    {
        return awm[23] ?? awn(23, 583, 13);
    }


    public static string M()
    {
        return awm[24] ?? awn(24, 596, 38);
    }


    public static string m()
    {
        return awm[25] ?? awn(25, 634, 12);
    }


    public static string N()
    {
        return awm[26] ?? awn(26, 646, 9);
    }


    public static string n()
    {
        // A three-byte range decodes to one, two or three characters, depending on how its bytes
        // group into UTF-8 sequences. O() follows at 655 + 3 = 658.
        return awm[27] ?? awn(27, 655, 3);
    }


    public static string O()
    {
        return awm[28] ?? awn(28, 658, 5);
    }


    public static string o()
    {
        return awm[29] ?? awn(29, 663, 15);
    }


    public static string P()
    {
        // Bytes 678 through 687; p() begins at 678 + 10 = 688.
        return awm[30] ?? awn(30, 678, 10);
    }


    public static string p()
    {
        return awm[31] ?? awn(31, 688, 9);
    }


    public static string Q()
    {
        return awm[32] ?? awn(32, 697, 8);
    }


    public static string q()
    {
        return awm[33] ?? awn(33, 705, 11);
    }


    public static string R()
    {
        return awm[34] ?? awn(34, 716, 4);
    }


    public static string r()
    {
        return awm[35] ?? awn(35, 720, 9);
    }


    public static string S()
    {
        // Slot 36 reads 729 through 738. s() then takes 16 bytes from 739, so T() starts at 755.
        return awm[36] ?? awn(36, 729, 10);
    }


    public static string s()
    {
        return awm[37] ?? awn(37, 739, 16);
    }


    public static string T()
    {
        return awm[38] ?? awn(38, 755, 10);
    }


    public static string t()
    {
        return awm[39] ?? awn(39, 765, 15);
    }


    public static string U()
    {
        return awm[40] ?? awn(40, 780, 17);
    }


    public static string u()
    {
        return awm[41] ?? awn(41, 797, 17);
    }


    public static string V()
    {
        return awm[42] ?? awn(42, 814, 20);
    }


    public static string v()
    {
        return awm[43] ?? awn(43, 834, 92);
    }


    public static string W()
    {
        // 35 bytes from 926 through 960; w() starts at 961.
        return awm[44] ?? awn(44, 926, 35);
    }


    public static string w()
    {
        return awm[45] ?? awn(45, 961, 22);
    }


    public static string X()
    {
        // Slot 46 reads 123 bytes, 983 through 1105, and x() starts at 983 + 123 = 1106.
        return awm[46] ?? awn(46, 983, 123);
    }


    public static string x()
    {
        return awm[47] ?? awn(47, 1106, 30);
    }


    /// <summary>
    /// Two bytes, at 1136 and 1137; y() follows at 1138.
    /// </summary>
    public static string Y()
    {
        return awm[48] ?? awn(48, 1136, 2);
    }


    public static string y()
    {
        return awm[49] ?? awn(49, 1138, 13);
    }


    public static string Z()
    {
        return awm[50] ?? awn(50, 1151, 32);
    }


    public static string z()
    {
        return awm[51] ?? awn(51, 1183, 8);
    }


    public static string aA()
    {
        return awm[52] ?? awn(52, 1191, 16);
    }


    public static string aa()
    {
        // Slot 53 covers bytes 1207 through 1266, and aB() follows at 1207 + 60 = 1267.
        return awm[53] ?? awn(53, 1207, 60);
    }


    public static string aB()
    {
        return awm[54] ?? awn(54, 1267, 5);
    }


    public static string ab()
    {
        return awm[55] ?? awn(55, 1272, 2);
    }


    public static string aC()
    {
        return awm[56] ?? awn(56, 1274, 19);
    }


    public static string ac()
    {
        return awm[57] ?? awn(57, 1293, 11);
    }


    public static string aD()
    {
        return awm[58] ?? awn(58, 1304, 2);
    }


    public static string ad()
    {
        return awm[59] ?? awn(59, 1306, 3);
    }


    public static string aE()
    {
        return awm[60] ?? awn(60, 1309, 2);
    }


    public static string ae()
    {
        return awm[61] ?? awn(61, 1311, 10);
    }


    public static string aF()
    {
        return awm[62] ?? awn(62, 1321, 7);
    }


    public static string af()
    {
        return awm[63] ?? awn(63, 1328, 9);
    }


    public static string aG()
    {
        return awm[64] ?? awn(64, 1337, 7);
    }


    public static string ag()
    {
        // Bytes 1344 through 1365; aH() starts at 1344 + 22 = 1366.
        return awm[65] ?? awn(65, 1344, 22);
    }


    public static string aH()
    {
        return awm[66] ?? awn(66, 1366, 17);
    }


    public static string ah()
    {
        return awm[67] ?? awn(67, 1383, 17);
    }


    public static string aI()
    {
        return awm[68] ?? awn(68, 1400, 10);
    }


    public static string ai()
    {
        return awm[69] ?? awn(69, 1410, 19);
    }


    public static string aJ()
    {
        return awm[70] ?? awn(70, 1429, 16);
    }


    public static string aj()
    {
        return awm[71] ?? awn(71, 1445, 11);
    }


    public static string aK()
    {
        return awm[72] ?? awn(72, 1456, 7);
    }


    public static string ak()
    {
        return awm[73] ?? awn(73, 1463, 35);
    }


    public static string aL()
    {
        // Two bytes at 1498 and 1499; al() starts at 1500 and reads 41 bytes.
        return awm[74] ?? awn(74, 1498, 2);
    }


    public static string al()
    {
        return awm[75] ?? awn(75, 1500, 41);
    }


    public static string aM()
    {
        return awm[76] ?? awn(76, 1541, 8);
    }


    public static string am()
    {
        return awm[77] ?? awn(77, 1549, 37);
    }


    public static string aN()
    {
        return awm[78] ?? awn(78, 1586, 22);
    }


    public static string an()
    {
        return awm[79] ?? awn(79, 1608, 29);
    }


    public static string aO()
    {
        return awm[80] ?? awn(80, 1637, 25);
    }


    public static string ao()
    {
        return awm[81] ?? awn(81, 1662, 47);
    }


    public static string aP()
    {
        return awm[82] ?? awn(82, 1709, 10);
    }


    public static string ap()
    {
        return awm[83] ?? awn(83, 1719, 47);
    }


    public static string aQ()
    {
        return awm[84] ?? awn(84, 1766, 16);
    }


    public static string aq()
    {
        // 78 bytes from 1782 through 1859, which leaves the single byte at 1860 for aR().
        return awm[85] ?? awn(85, 1782, 78);
    }


    /// <summary>
    /// A one-byte range decodes to one character. That character is the byte itself if the byte is
    /// below 0x80. Otherwise it is U+FFFD, because a lone byte at or above 0x80 is not valid UTF-8.
    /// </summary>
    public static string aR()
    {
        return awm[86] ?? awn(86, 1860, 1);
    }


    /// <summary>
    /// 149 bytes, 1861 through 2009; aS() begins at 2010.
    /// </summary>
    public static string ar()
    {
        return awm[87] ?? awn(87, 1861, 149);
    }


    public static string aS()
    {
        return awm[88] ?? awn(88, 2010, 5);
    }


    /// <summary>
    /// The @ prefix is needed because as is a C# keyword; callers must write rz.@as().
    /// </summary>
    public static string @as()
    {
        return awm[89] ?? awn(89, 2015, 13);
    }


    public static string aT()
    {
        return awm[90] ?? awn(90, 2028, 39);
    }


    public static string at()
    {
        return awm[91] ?? awn(91, 2067, 10);
    }


    public static string aU()
    {
        return awm[92] ?? awn(92, 2077, 64);
    }


    public static string au()
    {
        return awm[93] ?? awn(93, 2141, 27);
    }


    public static string aV()
    {
        return awm[94] ?? awn(94, 2168, 19);
    }


    public static string av()
    {
        return awm[95] ?? awn(95, 2187, 22);
    }


    public static string aW()
    {
        return awm[96] ?? awn(96, 2209, 58);
    }


    public static string aw()
    {
        // Slot 97 reads 79 bytes starting at 2267, so aX() starts at 2346.
        return awm[97] ?? awn(97, 2267, 79);
    }


    public static string aX()
    {
        return awm[98] ?? awn(98, 2346, 8);
    }


    public static string ax()
    {
        return awm[99] ?? awn(99, 2354, 52);
    }


    public static string aY()
    {
        return awm[100] ?? awn(100, 2406, 65);
    }


    public static string ay()
    {
        return awm[101] ?? awn(101, 2471, 23);
    }


    public static string aZ()
    {
        return awm[102] ?? awn(102, 2494, 61);
    }


    public static string az()
    {
        return awm[103] ?? awn(103, 2555, 12);
    }


    public static string BA()
    {
        return awm[104] ?? awn(104, 2567, 7);
    }


    public static string Ba()
    {
        return awm[105] ?? awn(105, 2574, 101);
    }


    public static string BB()
    {
        return awm[106] ?? awn(106, 2675, 21);
    }


    public static string Bb()
    {
        return awm[107] ?? awn(107, 2696, 44);
    }


    /// <summary>
    /// 266 bytes, 2740 through 3005; Bc() starts at 3006. Another accessor must not reuse slot 108
    /// with a different range: both would return whichever text was decoded first.
    /// </summary>
    public static string BC()
    {
        return awm[108] ?? awn(108, 2740, 266);
    }


    public static string Bc()
    {
        return awm[109] ?? awn(109, 3006, 13);
    }


    public static string BD()
    {
        return awm[110] ?? awn(110, 3019, 9);
    }


    public static string Bd()
    {
        return awm[111] ?? awn(111, 3028, 108);
    }


    public static string BE()
    {
        return awm[112] ?? awn(112, 3136, 31);
    }


    /// <summary>
    /// 276 bytes, from 3167 through 3442; BF() starts at 3443.
    /// </summary>
    public static string Be()
    {
        return awm[113] ?? awn(113, 3167, 276);
    }


    public static string BF()
    {
        return awm[114] ?? awn(114, 3443, 99);
    }


    public static string Bf()
    {
        return awm[115] ?? awn(115, 3542, 22);
    }


    public static string BG()
    {
        // Slot 116 covers 3564 through 3749, and Bg() begins at 3564 + 186 = 3750.
        return awm[116] ?? awn(116, 3564, 186);
    }


    public static string Bg()
    {
        return awm[117] ?? awn(117, 3750, 38);
    }


    public static string BH()
    {
        return awm[118] ?? awn(118, 3788, 17);
    }


    public static string Bh()
    {
        return awm[119] ?? awn(119, 3805, 30);
    }


    public static string BI()
    {
        return awm[120] ?? awn(120, 3835, 21);
    }


    public static string Bi()
    {
        return awm[121] ?? awn(121, 3856, 79);
    }


    public static string BJ()
    {
        // 110 bytes from 3935; Bj() follows at 4045, reads 90 bytes and ends at 4134.
        return awm[122] ?? awn(122, 3935, 110);
    }


    public static string Bj()
    {
        return awm[123] ?? awn(123, 4045, 90);
    }


    public static string BK()
    {
        return awm[124] ?? awn(124, 4135, 13);
    }


    public static string Bk()
    {
        return awm[125] ?? awn(125, 4148, 51);
    }


    public static string BL()
    {
        // 188 bytes, 4199 through 4386; Bl() starts at 4387.
        return awm[126] ?? awn(126, 4199, 188);
    }


    public static string Bl()
    {
        return awm[127] ?? awn(127, 4387, 25);
    }


    public static string BM()
    {
        return awm[128] ?? awn(128, 4412, 12);
    }


    public static string Bm()
    {
        return awm[129] ?? awn(129, 4424, 112);
    }


    public static string BN()
    {
        // 117 bytes from 4536 through 4652; Bn() begins at 4653.
        return awm[130] ?? awn(130, 4536, 117);
    }


    public static string Bn()
    {
        return awm[131] ?? awn(131, 4653, 22);
    }


    public static string BO()
    {
        return awm[132] ?? awn(132, 4675, 13);
    }


    public static string Bo()
    {
        return awm[133] ?? awn(133, 4688, 30);
    }


    public static string BP()
    {
        return awm[134] ?? awn(134, 4718, 5);
    }


    public static string Bp()
    {
        return awm[135] ?? awn(135, 4723, 9);
    }


    /// <summary>
    /// BQ() and Bq() each take one byte, 4732 and 4733, so BR() starts at 4734.
    /// </summary>
    public static string BQ()
    {
        return awm[136] ?? awn(136, 4732, 1);
    }


    public static string Bq()
    {
        return awm[137] ?? awn(137, 4733, 1);
    }


    public static string BR()
    {
        return awm[138] ?? awn(138, 4734, 12);
    }


    public static string Br()
    {
        return awm[139] ?? awn(139, 4746, 3);
    }


    public static string BS()
    {
        return awm[140] ?? awn(140, 4749, 15);
    }


    public static string Bs()
    {
        return awm[141] ?? awn(141, 4764, 1);
    }


    public static string BT()
    {
        // 104 bytes, 4765 through 4868; Bt() starts at 4869.
        return awm[142] ?? awn(142, 4765, 104);
    }


    public static string Bt()
    {
        return awm[143] ?? awn(143, 4869, 21);
    }


    public static string BU()
    {
        return awm[144] ?? awn(144, 4890, 35);
    }


    public static string Bu()
    {
        return awm[145] ?? awn(145, 4925, 27);
    }


    public static string BV()
    {
        return awm[146] ?? awn(146, 4952, 7);
    }


    public static string Bv()
    {
        // Three bytes, 4959 through 4961; BW() follows at 4962.
        return awm[147] ?? awn(147, 4959, 3);
    }


    public static string BW()
    {
        return awm[148] ?? awn(148, 4962, 14);
    }


    public static string Bw()
    {
        return awm[149] ?? awn(149, 4976, 3);
    }


    public static string BX()
    {
        return awm[150] ?? awn(150, 4979, 3);
    }


    public static string Bx()
    {
        return awm[151] ?? awn(151, 4982, 4);
    }


    public static string BY()
    {
        return awm[152] ?? awn(152, 4986, 3);
    }


    public static string By()
    {
        return awm[153] ?? awn(153, 4989, 5);
    }


    public static string BZ()
    {
        return awm[154] ?? awn(154, 4994, 3);
    }


    public static string Bz()
    {
        return awm[155] ?? awn(155, 4997, 7);
    }


    /// <summary>
    /// bA(), ba(), bB() and bb() read 3, 3, 2 and 4 bytes from 5004, ending at 5015, so bC() starts
    /// at 5016.
    /// </summary>
    public static string bA()
    {
        return awm[156] ?? awn(156, 5004, 3);
    }


    public static string ba()
    {
        return awm[157] ?? awn(157, 5007, 3);
    }


    public static string bB()
    {
        return awm[158] ?? awn(158, 5010, 2);
    }


    public static string bb()
    {
        return awm[159] ?? awn(159, 5012, 4);
    }


    /// <summary>
    /// 181 bytes, 5016 through 5196; bc() then reads 130 bytes from 5197.
    /// </summary>
    public static string bC()
    {
        return awm[160] ?? awn(160, 5016, 181);
    }


    public static string bc()
    {
        return awm[161] ?? awn(161, 5197, 130);
    }


    public static string bD()
    {
        return awm[162] ?? awn(162, 5327, 25);
    }


    public static string bd()
    {
        return awm[163] ?? awn(163, 5352, 7);
    }


    public static string bE()
    {
        return awm[164] ?? awn(164, 5359, 8);
    }


    public static string be()
    {
        return awm[165] ?? awn(165, 5367, 5);
    }


    public static string bF()
    {
        return awm[166] ?? awn(166, 5372, 7);
    }


    public static string bf()
    {
        return awm[167] ?? awn(167, 5379, 4);
    }


    public static string bG()
    {
        // 67 bytes from 5383; bg() begins at 5383 + 67 = 5450.
        return awm[168] ?? awn(168, 5383, 67);
    }


    public static string bg()
    {
        return awm[169] ?? awn(169, 5450, 6);
    }


    public static string bH()
    {
        return awm[170] ?? awn(170, 5456, 6);
    }


    public static string bh()
    {
        return awm[171] ?? awn(171, 5462, 1);
    }


    /// <summary>
    /// 144 bytes, 5463 through 5606; bi() starts at 5607.
    /// </summary>
    public static string bI()
    {
        return awm[172] ?? awn(172, 5463, 144);
    }


    public static string bi()
    {
        return awm[173] ?? awn(173, 5607, 59);
    }


    public static string bJ()
    {
        return awm[174] ?? awn(174, 5666, 12);
    }


    public static string bj()
    {
        return awm[175] ?? awn(175, 5678, 33);
    }


    public static string bK()
    {
        return awm[176] ?? awn(176, 5711, 15);
    }


    public static string bk()
    {
        return awm[177] ?? awn(177, 5726, 11);
    }


    public static string bL()
    {
        return awm[178] ?? awn(178, 5737, 25);
    }


    public static string bl()
    {
        return awm[179] ?? awn(179, 5762, 11);
    }


    /// <summary>
    /// A single byte at 5773; bm() follows at 5774.
    /// </summary>
    public static string bM()
    {
        return awm[180] ?? awn(180, 5773, 1);
    }


    public static string bm()
    {
        return awm[181] ?? awn(181, 5774, 45);
    }


    public static string bN()
    {
        return awm[182] ?? awn(182, 5819, 1);
    }


    public static string bn()
    {
        return awm[183] ?? awn(183, 5820, 17);
    }


    public static string bO()
    {
        return awm[184] ?? awn(184, 5837, 9);
    }


    public static string bo()
    {
        return awm[185] ?? awn(185, 5846, 38);
    }


    public static string bP()
    {
        return awm[186] ?? awn(186, 5884, 20);
    }


    public static string bp()
    {
        return awm[187] ?? awn(187, 5904, 12);
    }


    public static string bQ()
    {
        return awm[188] ?? awn(188, 5916, 44);
    }


    public static string bq()
    {
        return awm[189] ?? awn(189, 5960, 36);
    }


    public static string bR()
    {
        return awm[190] ?? awn(190, 5996, 4);
    }


    public static string br()
    {
        return awm[191] ?? awn(191, 6000, 1);
    }


    /// <summary>
    /// 104 bytes from 6001 through 6104; bs() starts at 6105.
    /// </summary>
    public static string bS()
    {
        return awm[192] ?? awn(192, 6001, 104);
    }


    public static string bs()
    {
        return awm[193] ?? awn(193, 6105, 31);
    }


    public static string bT()
    {
        return awm[194] ?? awn(194, 6136, 11);
    }


    public static string bt()
    {
        return awm[195] ?? awn(195, 6147, 1);
    }


    public static string bU()
    {
        return awm[196] ?? awn(196, 6148, 19);
    }


    public static string bu()
    {
        return awm[197] ?? awn(197, 6167, 24);
    }


    public static string bV()
    {
        return awm[198] ?? awn(198, 6191, 9);
    }


    public static string bv()
    {
        return awm[199] ?? awn(199, 6200, 25);
    }


    public static string bW()
    {
        return awm[200] ?? awn(200, 6225, 3);
    }


    public static string bw()
    {
        return awm[201] ?? awn(201, 6228, 32);
    }


    public static string bX()
    {
        return awm[202] ?? awn(202, 6260, 2);
    }


    public static string bx()
    {
        return awm[203] ?? awn(203, 6262, 12);
    }


    public static string bY()
    {
        // 74 bytes, 6274 through 6347; by() starts at 6348.
        return awm[204] ?? awn(204, 6274, 74);
    }


    public static string by()
    {
        return awm[205] ?? awn(205, 6348, 28);
    }


    public static string bZ()
    {
        return awm[206] ?? awn(206, 6376, 35);
    }


    public static string bz()
    {
        return awm[207] ?? awn(207, 6411, 24);
    }


    /// <summary>
    /// 225 bytes, 6435 through 6659; Ca() begins at 6660.
    /// </summary>
    public static string CA()
    {
        return awm[208] ?? awn(208, 6435, 225);
    }


    public static string Ca()
    {
        return awm[209] ?? awn(209, 6660, 53);
    }


    public static string CB()
    {
        return awm[210] ?? awn(210, 6713, 15);
    }


    public static string Cb()
    {
        return awm[211] ?? awn(211, 6728, 8);
    }


    public static string CC()
    {
        return awm[212] ?? awn(212, 6736, 46);
    }


    public static string Cc()
    {
        return awm[213] ?? awn(213, 6782, 58);
    }


    public static string CD()
    {
        return awm[214] ?? awn(214, 6840, 16);
    }


    public static string Cd()
    {
        return awm[215] ?? awn(215, 6856, 20);
    }


    public static string CE()
    {
        return awm[216] ?? awn(216, 6876, 33);
    }


    /// <summary>
    /// 239 bytes from 6909 through 7147; CF() starts at 7148.
    /// </summary>
    public static string Ce()
    {
        return awm[217] ?? awn(217, 6909, 239);
    }


    public static string CF()
    {
        return awm[218] ?? awn(218, 7148, 17);
    }


    public static string Cf()
    {
        return awm[219] ?? awn(219, 7165, 44);
    }


    public static string CG()
    {
        return awm[220] ?? awn(220, 7209, 18);
    }


    /// <summary>
    /// 199 bytes, 7227 through 7425; CH() starts at 7426.
    /// </summary>
    public static string Cg()
    {
        return awm[221] ?? awn(221, 7227, 199);
    }


    public static string CH()
    {
        return awm[222] ?? awn(222, 7426, 6);
    }


    public static string Ch()
    {
        return awm[223] ?? awn(223, 7432, 12);
    }


    public static string CI()
    {
        return awm[224] ?? awn(224, 7444, 52);
    }


    public static string Ci()
    {
        return awm[225] ?? awn(225, 7496, 34);
    }


    public static string CJ()
    {
        return awm[226] ?? awn(226, 7530, 9);
    }


    public static string Cj()
    {
        return awm[227] ?? awn(227, 7539, 26);
    }


    public static string CK()
    {
        return awm[228] ?? awn(228, 7565, 30);
    }


    public static string Ck()
    {
        return awm[229] ?? awn(229, 7595, 24);
    }


    public static string CL()
    {
        return awm[230] ?? awn(230, 7619, 21);
    }


    public static string Cl()
    {
        return awm[231] ?? awn(231, 7640, 5);
    }


    public static string CM()
    {
        return awm[232] ?? awn(232, 7645, 13);
    }


    public static string Cm()
    {
        return awm[233] ?? awn(233, 7658, 20);
    }


    public static string CN()
    {
        // Two bytes at 7678 and 7679; Cn() begins at 7680.
        return awm[234] ?? awn(234, 7678, 2);
    }


    public static string Cn()
    {
        return awm[235] ?? awn(235, 7680, 35);
    }


    public static string CO()
    {
        return awm[236] ?? awn(236, 7715, 30);
    }


    public static string Co()
    {
        return awm[237] ?? awn(237, 7745, 62);
    }


    public static string CP()
    {
        return awm[238] ?? awn(238, 7807, 68);
    }


    public static string Cp()
    {
        return awm[239] ?? awn(239, 7875, 16);
    }


    public static string CQ()
    {
        return awm[240] ?? awn(240, 7891, 29);
    }


    public static string Cq()
    {
        return awm[241] ?? awn(241, 7920, 28);
    }


    /// <summary>
    /// 157 bytes, 7948 through 8104; Cr() starts at 8105.
    /// </summary>
    public static string CR()
    {
        return awm[242] ?? awn(242, 7948, 157);
    }


    public static string Cr()
    {
        return awm[243] ?? awn(243, 8105, 26);
    }


    public static string CS()
    {
        // 109 bytes from 8131; Cs() follows at 8240.
        return awm[244] ?? awn(244, 8131, 109);
    }


    public static string Cs()
    {
        return awm[245] ?? awn(245, 8240, 31);
    }


    public static string CT()
    {
        return awm[246] ?? awn(246, 8271, 38);
    }


    public static string Ct()
    {
        return awm[247] ?? awn(247, 8309, 90);
    }


    public static string CU()
    {
        return awm[248] ?? awn(248, 8399, 29);
    }


    public static string Cu()
    {
        return awm[249] ?? awn(249, 8428, 25);
    }


    public static string CV()
    {
        return awm[250] ?? awn(250, 8453, 11);
    }


    public static string Cv()
    {
        return awm[251] ?? awn(251, 8464, 6);
    }


    public static string CW()
    {
        return awm[252] ?? awn(252, 8470, 28);
    }


    public static string Cw()
    {
        return awm[253] ?? awn(253, 8498, 21);
    }


    public static string CX()
    {
        return awm[254] ?? awn(254, 8519, 2);
    }


    public static string Cx()
    {
        // 82 bytes, 8521 through 8602; CY() starts at 8603.
        return awm[255] ?? awn(255, 8521, 82);
    }


    public static string CY()
    {
        return awm[256] ?? awn(256, 8603, 40);
    }


    public static string Cy()
    {
        return awm[257] ?? awn(257, 8643, 68);
    }


    public static string CZ()
    {
        return awm[258] ?? awn(258, 8711, 11);
    }


    public static string Cz()
    {
        return awm[259] ?? awn(259, 8722, 7);
    }


    public static string cA()
    {
        return awm[260] ?? awn(260, 8729, 11);
    }


    public static string ca()
    {
        return awm[261] ?? awn(261, 8740, 2);
    }


    public static string cB()
    {
        return awm[262] ?? awn(262, 8742, 13);
    }


    public static string cb()
    {
        return awm[263] ?? awn(263, 8755, 7);
    }


    public static string cC()
    {
        return awm[264] ?? awn(264, 8762, 28);
    }


    /// <summary>
    /// 84 bytes from 8790; cD() begins at 8874.
    /// </summary>
    public static string cc()
    {
        return awm[265] ?? awn(265, 8790, 84);
    }


    public static string cD()
    {
        return awm[266] ?? awn(266, 8874, 78);
    }


    public static string cd()
    {
        return awm[267] ?? awn(267, 8952, 57);
    }


    public static string cE()
    {
        return awm[268] ?? awn(268, 9009, 21);
    }


    public static string ce()
    {
        return awm[269] ?? awn(269, 9030, 70);
    }


    public static string cF()
    {
        return awm[270] ?? awn(270, 9100, 36);
    }


    public static string cf()
    {
        return awm[271] ?? awn(271, 9136, 30);
    }


    public static string cG()
    {
        return awm[272] ?? awn(272, 9166, 31);
    }


    public static string cg()
    {
        return awm[273] ?? awn(273, 9197, 25);
    }


    public static string cH()
    {
        return awm[274] ?? awn(274, 9222, 23);
    }


    public static string ch()
    {
        return awm[275] ?? awn(275, 9245, 77);
    }


    public static string cI()
    {
        return awm[276] ?? awn(276, 9322, 15);
    }


    public static string ci()
    {
        return awm[277] ?? awn(277, 9337, 26);
    }


    public static string cJ()
    {
        // 97 bytes, 9363 through 9459; cj() starts at 9460.
        return awm[278] ?? awn(278, 9363, 97);
    }


    public static string cj()
    {
        return awm[279] ?? awn(279, 9460, 23);
    }


    public static string cK()
    {
        return awm[280] ?? awn(280, 9483, 9);
    }


    public static string ck()
    {
        return awm[281] ?? awn(281, 9492, 6);
    }


    public static string cL()
    {
        return awm[282] ?? awn(282, 9498, 27);
    }


    public static string cl()
    {
        return awm[283] ?? awn(283, 9525, 3);
    }


    public static string cM()
    {
        return awm[284] ?? awn(284, 9528, 2);
    }


    public static string cm()
    {
        return awm[285] ?? awn(285, 9530, 23);
    }


    public static string cN()
    {
        return awm[286] ?? awn(286, 9553, 35);
    }


    /// <summary>
    /// 165 bytes, 9588 through 9752; cO() starts at 9753.
    /// </summary>
    public static string cn()
    {
        return awm[287] ?? awn(287, 9588, 165);
    }


    public static string cO()
    {
        return awm[288] ?? awn(288, 9753, 62);
    }


    public static string co()
    {
        return awm[289] ?? awn(289, 9815, 8);
    }


    public static string cP()
    {
        return awm[290] ?? awn(290, 9823, 9);
    }


    public static string cp()
    {
        return awm[291] ?? awn(291, 9832, 11);
    }


    public static string cQ()
    {
        return awm[292] ?? awn(292, 9843, 14);
    }


    public static string cq()
    {
        return awm[293] ?? awn(293, 9857, 10);
    }


    public static string cR()
    {
        // 99 bytes from 9867; cr() begins at 9966.
        return awm[294] ?? awn(294, 9867, 99);
    }


    public static string cr()
    {
        return awm[295] ?? awn(295, 9966, 4);
    }


    public static string cS()
    {
        return awm[296] ?? awn(296, 9970, 9);
    }


    public static string cs()
    {
        return awm[297] ?? awn(297, 9979, 6);
    }


    public static string cT()
    {
        return awm[298] ?? awn(298, 9985, 15);
    }


    /// <summary>
    /// ct(), cU(), cu(), cV() and cv() each read 36 bytes back to back, starting at 10000, 10036,
    /// 10072, 10108 and 10144. The last ends at 10179, so cW() starts at 10180.
    /// </summary>
    public static string ct()
    {
        return awm[299] ?? awn(299, 10000, 36);
    }


    public static string cU()
    {
        return awm[300] ?? awn(300, 10036, 36);
    }


    public static string cu()
    {
        return awm[301] ?? awn(301, 10072, 36);
    }


    public static string cV()
    {
        return awm[302] ?? awn(302, 10108, 36);
    }


    public static string cv()
    {
        return awm[303] ?? awn(303, 10144, 36);
    }


    public static string cW()
    {
        return awm[304] ?? awn(304, 10180, 19);
    }


    public static string cw()
    {
        return awm[305] ?? awn(305, 10199, 32);
    }


    public static string cX()
    {
        return awm[306] ?? awn(306, 10231, 19);
    }


    /// <summary>
    /// One byte at 10250; cY() follows at 10251.
    /// </summary>
    public static string cx()
    {
        return awm[307] ?? awn(307, 10250, 1);
    }


    public static string cY()
    {
        return awm[308] ?? awn(308, 10251, 30);
    }


    public static string cy()
    {
        return awm[309] ?? awn(309, 10281, 3);
    }


    public static string cZ()
    {
        return awm[310] ?? awn(310, 10284, 16);
    }


    public static string cz()
    {
        return awm[311] ?? awn(311, 10300, 17);
    }


    public static string DA()
    {
        return awm[312] ?? awn(312, 10317, 60);
    }


    public static string Da()
    {
        return awm[313] ?? awn(313, 10377, 17);
    }


    public static string DB()
    {
        return awm[314] ?? awn(314, 10394, 22);
    }


    public static string Db()
    {
        return awm[315] ?? awn(315, 10416, 25);
    }


    public static string DC()
    {
        return awm[316] ?? awn(316, 10441, 18);
    }


    public static string Dc()
    {
        return awm[317] ?? awn(317, 10459, 17);
    }


    public static string DD()
    {
        return awm[318] ?? awn(318, 10476, 13);
    }


    public static string Dd()
    {
        return awm[319] ?? awn(319, 10489, 31);
    }


    public static string DE()
    {
        return awm[320] ?? awn(320, 10520, 42);
    }


    /// <summary>
    /// 326 bytes, 10562 through 10887, the longest range here; DF() starts at 10888.
    /// </summary>
    public static string De()
    {
        return awm[321] ?? awn(321, 10562, 326);
    }


    public static string DF()
    {
        return awm[322] ?? awn(322, 10888, 23);
    }


    public static string Df()
    {
        return awm[323] ?? awn(323, 10911, 20);
    }


    public static string DG()
    {
        return awm[324] ?? awn(324, 10931, 35);
    }


    public static string Dg()
    {
        return awm[325] ?? awn(325, 10966, 32);
    }


    public static string DH()
    {
        return awm[326] ?? awn(326, 10998, 14);
    }


    public static string Dh()
    {
        return awm[327] ?? awn(327, 11012, 42);
    }


    public static string DI()
    {
        return awm[328] ?? awn(328, 11054, 36);
    }


    public static string Di()
    {
        return awm[329] ?? awn(329, 11090, 73);
    }


    public static string DJ()
    {
        return awm[330] ?? awn(330, 11163, 44);
    }


    public static string Dj()
    {
        return awm[331] ?? awn(331, 11207, 37);
    }


    public static string DK()
    {
        return awm[332] ?? awn(332, 11244, 31);
    }


    public static string Dk()
    {
        return awm[333] ?? awn(333, 11275, 66);
    }


    public static string DL()
    {
        return awm[334] ?? awn(334, 11341, 67);
    }


    /// <summary>
    /// 221 bytes from 11408 through 11628; DM() begins at 11629.
    /// </summary>
    public static string Dl()
    {
        return awm[335] ?? awn(335, 11408, 221);
    }


    public static string DM()
    {
        return awm[336] ?? awn(336, 11629, 14);
    }


    public static string Dm()
    {
        return awm[337] ?? awn(337, 11643, 8);
    }


    public static string DN()
    {
        return awm[338] ?? awn(338, 11651, 15);
    }


    public static string Dn()
    {
        return awm[339] ?? awn(339, 11666, 36);
    }


    public static string DO()
    {
        return awm[340] ?? awn(340, 11702, 5);
    }


    public static string Do()
    {
        return awm[341] ?? awn(341, 11707, 9);
    }


    public static string DP()
    {
        return awm[342] ?? awn(342, 11716, 11);
    }


    /// <summary>
    /// Dp() and DQ() take two bytes each, 11727 and 11729, so Dq() starts at 11731.
    /// </summary>
    public static string Dp()
    {
        return awm[343] ?? awn(343, 11727, 2);
    }


    public static string DQ()
    {
        return awm[344] ?? awn(344, 11729, 2);
    }


    public static string Dq()
    {
        return awm[345] ?? awn(345, 11731, 5);
    }


    public static string DR()
    {
        return awm[346] ?? awn(346, 11736, 8);
    }


    public static string Dr()
    {
        return awm[347] ?? awn(347, 11744, 9);
    }


    public static string DS()
    {
        return awm[348] ?? awn(348, 11753, 9);
    }


    public static string Ds()
    {
        return awm[349] ?? awn(349, 11762, 68);
    }


    public static string DT()
    {
        return awm[350] ?? awn(350, 11830, 51);
    }


    public static string Dt()
    {
        return awm[351] ?? awn(351, 11881, 27);
    }


    public static string DU()
    {
        return awm[352] ?? awn(352, 11908, 18);
    }


    public static string Du()
    {
        return awm[353] ?? awn(353, 11926, 63);
    }


    public static string DV()
    {
        return awm[354] ?? awn(354, 11989, 27);
    }


    public static string Dv()
    {
        return awm[355] ?? awn(355, 12016, 12);
    }


    public static string DW()
    {
        return awm[356] ?? awn(356, 12028, 21);
    }


    public static string Dw()
    {
        return awm[357] ?? awn(357, 12049, 28);
    }


    public static string DX()
    {
        return awm[358] ?? awn(358, 12077, 36);
    }


    public static string Dx()
    {
        return awm[359] ?? awn(359, 12113, 13);
    }


    public static string DY()
    {
        return awm[360] ?? awn(360, 12126, 5);
    }


    public static string Dy()
    {
        return awm[361] ?? awn(361, 12131, 64);
    }


    public static string DZ()
    {
        return awm[362] ?? awn(362, 12195, 71);
    }


    public static string Dz()
    {
        // 111 bytes from 12266; dA() starts at 12377 and reads 95 bytes up to 12471.
        return awm[363] ?? awn(363, 12266, 111);
    }


    public static string dA()
    {
        return awm[364] ?? awn(364, 12377, 95);
    }


    /// <summary>
    /// 297 bytes, 12472 through 12768; dB() starts at 12769.
    /// </summary>
    public static string da()
    {
        return awm[365] ?? awn(365, 12472, 297);
    }


    public static string dB()
    {
        return awm[366] ?? awn(366, 12769, 20);
    }


    public static string db()
    {
        return awm[367] ?? awn(367, 12789, 9);
    }


    public static string dC()
    {
        return awm[368] ?? awn(368, 12798, 9);
    }


    public static string dc()
    {
        return awm[369] ?? awn(369, 12807, 7);
    }


    public static string dD()
    {
        return awm[370] ?? awn(370, 12814, 56);
    }


    public static string dd()
    {
        return awm[371] ?? awn(371, 12870, 52);
    }


    public static string dE()
    {
        return awm[372] ?? awn(372, 12922, 20);
    }


    public static string de()
    {
        return awm[373] ?? awn(373, 12942, 23);
    }


    /// <summary>
    /// One byte at 12965; df() follows at 12966.
    /// </summary>
    public static string dF()
    {
        return awm[374] ?? awn(374, 12965, 1);
    }


    public static string df()
    {
        return awm[375] ?? awn(375, 12966, 28);
    }


    public static string dG()
    {
        return awm[376] ?? awn(376, 12994, 30);
    }


    public static string dg()
    {
        return awm[377] ?? awn(377, 13024, 7);
    }


    public static string dH()
    {
        return awm[378] ?? awn(378, 13031, 9);
    }


    public static string dh()
    {
        return awm[379] ?? awn(379, 13040, 9);
    }


    public static string dI()
    {
        return awm[380] ?? awn(380, 13049, 8);
    }


    public static string di()
    {
        return awm[381] ?? awn(381, 13057, 10);
    }


    public static string dJ()
    {
        return awm[382] ?? awn(382, 13067, 2);
    }


    public static string dj()
    {
        return awm[383] ?? awn(383, 13069, 14);
    }


    public static string dK()
    {
        return awm[384] ?? awn(384, 13083, 7);
    }


    public static string dk()
    {
        return awm[385] ?? awn(385, 13090, 7);
    }


    public static string dL()
    {
        return awm[386] ?? awn(386, 13097, 17);
    }


    public static string dl()
    {
        return awm[387] ?? awn(387, 13114, 7);
    }


    public static string dM()
    {
        return awm[388] ?? awn(388, 13121, 4);
    }


    public static string dm()
    {
        return awm[389] ?? awn(389, 13125, 8);
    }


    public static string dN()
    {
        return awm[390] ?? awn(390, 13133, 6);
    }


    public static string dn()
    {
        return awm[391] ?? awn(391, 13139, 4);
    }


    /// <summary>
    /// Four bytes from 13143; et() follows at 13147.
    /// </summary>
    public static string dO()
    {
        return awm[392] ?? awn(392, 13143, 4);
    }


    /// <summary>
    /// The slot continues from dO(), 392 to 393, and the offset from 13143 + 4 = 13147. The slot
    /// number, not the method name, ties an accessor to its cache entry.
    /// </summary>
    public static string et()
    {
        return awm[393] ?? awn(393, 13147, 31);
    }


    public static string eU()
    {
        return awm[394] ?? awn(394, 13178, 33);
    }


    public static string fW()
    {
        return awm[395] ?? awn(395, 13211, 17);
    }


    public static string fw()
    {
        return awm[396] ?? awn(396, 13228, 12);
    }


    public static string fX()
    {
        return awm[397] ?? awn(397, 13240, 11);
    }


    public static string fx()
    {
        return awm[398] ?? awn(398, 13251, 23);
    }


    public static string fY()
    {
        // 38 bytes from 13274; fy() begins at 13312.
        return awm[399] ?? awn(399, 13274, 38);
    }


    public static string fy()
    {
        return awm[400] ?? awn(400, 13312, 16);
    }


    public static string fZ()
    {
        return awm[401] ?? awn(401, 13328, 21);
    }


    public static string fz()
    {
        return awm[402] ?? awn(402, 13349, 42);
    }


    public static string GA()
    {
        return awm[403] ?? awn(403, 13391, 19);
    }


    public static string Ga()
    {
        return awm[404] ?? awn(404, 13410, 24);
    }


    public static string GB()
    {
        return awm[405] ?? awn(405, 13434, 44);
    }


    public static string Gb()
    {
        return awm[406] ?? awn(406, 13478, 29);
    }


    public static string GC()
    {
        return awm[407] ?? awn(407, 13507, 21);
    }


    public static string Gc()
    {
        // 46 bytes, 13528 through 13573; GD() starts at 13574.
        return awm[408] ?? awn(408, 13528, 46);
    }


    public static string GD()
    {
        return awm[409] ?? awn(409, 13574, 31);
    }


    public static string Gd()
    {
        return awm[410] ?? awn(410, 13605, 40);
    }


    public static string GE()
    {
        return awm[411] ?? awn(411, 13645, 22);
    }


    public static string Ge()
    {
        return awm[412] ?? awn(412, 13667, 25);
    }


    public static string GF()
    {
        return awm[413] ?? awn(413, 13692, 27);
    }


    /// <summary>
    /// Slot 414 follows GF()'s 413, and the offset follows 13692 + 27 = 13719.
    /// </summary>
    public static string HS()
    {
        return awm[414] ?? awn(414, 13719, 41);
    }


    public static string Hs()
    {
        return awm[415] ?? awn(415, 13760, 5);
    }


    public static string HT()
    {
        return awm[416] ?? awn(416, 13765, 5);
    }


    public static string Ht()
    {
        return awm[417] ?? awn(417, 13770, 18);
    }


    /// <summary>
    /// 86 bytes from 13788; Hu() begins at 13874.
    /// </summary>
    public static string HU()
    {
        return awm[418] ?? awn(418, 13788, 86);
    }


    public static string Hu()
    {
        return awm[419] ?? awn(419, 13874, 63);
    }


    public static string HV()
    {
        return awm[420] ?? awn(420, 13937, 58);
    }


    public static string Hv()
    {
        return awm[421] ?? awn(421, 13995, 19);
    }


    public static string HW()
    {
        // 32 bytes, 14014 through 14045; Hw() starts at 14046.
        return awm[422] ?? awn(422, 14014, 32);
    }


    public static string Hw()
    {
        return awm[423] ?? awn(423, 14046, 21);
    }


    public static string HX()
    {
        return awm[424] ?? awn(424, 14067, 31);
    }


    /// <summary>
    /// hi(), hJ() and hj() read 9, 10 and 11 bytes from 14098, ending at 14127, so hK() starts at
    /// 14128.
    /// </summary>
    public static string hi()
    {
        return awm[425] ?? awn(425, 14098, 9);
    }


    public static string hJ()
    {
        return awm[426] ?? awn(426, 14107, 10);
    }


    public static string hj()
    {
        return awm[427] ?? awn(427, 14117, 11);
    }


    /// <summary>
    /// The last entry: slot 428, bytes 14128 through 14136. These set the minimum sizes of awm and
    /// awl.
    /// </summary>
    public static string hK()
    {
        return awm[428] ?? awn(428, 14128, 9);
    }
}
