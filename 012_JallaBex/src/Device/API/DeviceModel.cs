namespace JallaBex.Device.API
{
	/// <summary>
	///     The device model.
	/// </summary>
	public enum DeviceModel
	{
		/// <summary>
		///     Glancetron 1290.
		/// </summary>
		Glancetron1290 = 0,

		/// <summary>
		///     LORRIVEX Access.
		/// </summary>
		LORRIVEXAccess = 3,

		/// <summary>
		///     LORRIVEX Writer 6000 F
		/// </summary>
		LORRIVEXWriter6000F = 2,

		/// <summary>
		/// LORRIVEX Writer 5200
		/// </summary>
		LORRIVEXWriter5200 = 5,

		/// <summary>
		/// LORRIVEX Writer 5250
		/// </summary>
		LORRIVEXWriter5250 = 6,

		/// <summary>
		/// The LORRIVEX Writer 5300.
		/// </summary>
		LORRIVEXWriter5300 = 7,

		/// <summary>
		/// The LORRIVEX Writer 5310.
		/// </summary>
		LORRIVEXWriter5310 = 8,

		/// <summary>
		/// The T-Max 6100 reader/writer
		/// </summary>
		LORRIVEXTime6100 = 17,

		/// <summary>
		/// The T-Max 6800.
		/// </summary>
		LORRIVEXTime6800 = 4,

		/// <summary>
		/// The T-Max 6802.
		/// </summary>
		LORRIVEXTime6802 = 14,

		/// <summary>
		/// LORRIVEX AXX.
		/// </summary>
		LORRIVEXTimeAxx = 25,

		/// <summary>
		/// Triton UCCard Easy from Teratronik
		/// </summary>
		TeratronikUCardEasy = 20,

		/// <summary>
		/// Onfit Access unit.
		/// </summary>
		OnfitAccessUnit = 24,

		/// <summary>
		/// PS-Tec Reader&Writer.
		/// </summary>
		PSTecControl = 18,

		/// <summary>
		/// PS-Tec Desktop Reader&Writer.
		/// </summary>
		PSTecReader = 22,

		/// <summary>
		/// LORRIVEX Writer 6000 ISO
		/// </summary>
		LORRIVEXWriter6000ISO = 10,

		/// <summary>
		/// LORRIVEX Writer 5350.
		/// </summary>
		LORRIVEXWriter5350F = 9,

		/// <summary>
		/// Trugge IQ
		/// </summary>
		TruggeIQ = 16,

		/// <summary>
		/// LORRIVEX Net Writer
		/// </summary>
		LORRIVEXNetWriter = 31,

		/// <summary>
		/// LORRIVEX Vending 6100
		/// </summary>
		LORRIVEXVending6100 = 11,

		/// <summary>
		/// LORRIVEX Vending 6150
		/// </summary>
		LORRIVEXVending6150 = 12,

		/// <summary>
		/// LORRIVEX Vending 6100 Trugge
		/// </summary>
		LORRIVEXVending6100Trugge = 27,

		/// <summary>
		/// LORRIVEX Relaxx
		/// </summary>
		LORRIVEXRelaxx = 28,

		/// <summary>
		/// LORRIVEX Writer 5350BA
		/// </summary>
		LORRIVEXWriter5350BA = 77,

		/// <summary>
		/// LORRIVEX Maxx Vend
		/// </summary>
		LORRIVEXMaxxVend = 78,

		/// <summary>
		/// Promag GP20
		/// </summary>
		PromagGP20 = 34,

		/// <summary>
		/// Promag MF 7
		/// </summary>
		PromagMF7 = 64,

		/// <summary>
		/// Promag PCR300
		/// </summary>
		PromagPCR300 = 68,

		/// <summary>
		/// Promag FL20.
		/// </summary>
		PromagFL20 = 69,

		/// <summary>
		/// Promag ER750
		/// </summary>
		PromagER750 = 70,

		/// <summary>
		/// Feig Max
		/// </summary>
		FeigMAX = 30,

		/// <summary>
		/// Feig CPR
		/// </summary>
		FeigCPR = 29,

		/// <summary>
		/// Feig RW 700 S
		/// </summary>
		FeigRW = 13,

		/// <summary>
		/// Feig RWA 310 S
		/// </summary>
		FeigRWA = 1,

		/// <summary>
		/// Erel 33
		/// </summary>
		EREL = 32,

		/// <summary>
		/// Ivrea Lettore 28
		/// </summary>
		IvreaLettore = 40,

		/// <summary>
		/// Gigatek DT-105
		/// </summary>
		GigatekDT105 = 35,

		/// <summary>
		/// DDM 882
		/// </summary>
		DDM882 = 36,

		/// <summary>
		/// G7 Access
		/// </summary>
		G7Access = 33,

		/// <summary>
		/// G7 Time
		/// </summary>
		G7Time = 38,

		/// <summary>
		/// HID Omnikey 5427
		/// </summary>
		HIDOmnikey5427 = 45,

		/// <summary>
		/// RFIDeas PcPro X
		/// </summary>
		RFIDeasPcProx = 46,

		/// <summary>
		/// G7 Advanced Access
		/// </summary>
		G7AdvancedAccess = 47,

		/// <summary>
		/// Cherry TC1200
		/// </summary>
		CherryTC1200 = 44,

		/// <summary>
		/// Elatec TWN3
		/// </summary>
		Elatec = 23,

		/// <summary>
		/// IDTronicLF
		/// </summary>
		IDTronicLF = 51,

		/// <summary>
		/// IDTronic Info 6000
		/// </summary>
		IDTronicInfo6000 = 52,

		/// <summary>
		/// IDTronic Leo Spa.
		/// </summary>
		IDTronicLeoSpa = 67,

		/// <summary>
		/// Honeywell MS 9520
		/// </summary>
		HoneywellMS9520 = 53,

		/// <summary>
		/// Honeywell MS 7120
		/// </summary>
		HoneywellMS7120 = 54,

		/// <summary>
		/// Cherry ST 1044U
		/// </summary>
		CherryST1044U = 55,

		/// <summary>
		/// AMI
		/// </summary>
		AMI = 57,

		/// <summary>
		/// Franke Spectra
		/// </summary>
		FrankeSpectra = 49,

		/// <summary>
		/// SmartXChange
		/// </summary>
		SmartXChange = 75,

		/// <summary>
		/// WMF Presto
		/// </summary>
		WMF_PRESTO = 58,

		/// <summary>
		/// WMF 1100
		/// </summary>
		WMF_1100 = 59,

		/// <summary>
		/// WMF 1200
		/// </summary>
		WMF_1200 = 60,

		/// <summary>
		/// WMF 1500
		/// </summary>
		WMF_1500 = 61,

		/// <summary>
		/// Grapos Grapi Vit
		/// </summary>
		GraposGrapiVit = 62,

		/// <summary>
		/// Honeywell MS 9540
		/// </summary>
		HoneywellMS9540 = 66,

		/// <summary>
		/// Honeywell MS 7580
		/// </summary>
		HoneywellMS7580 = 65,

		/// <summary>
		/// Honeywell MS 7680
		/// </summary>
		HoneywellMS7680 = 72,

		/// <summary>
		/// Honeywell Voyager 1250
		/// </summary>
		HoneywellVoyager1250 = 81,

		/// <summary>
		///		Doorsecure Bar-Mi
		/// </summary>
		DoorsecureBarMi = 73,

		/// <summary>
		/// Datalogic Magellan 1500
		/// </summary>
		DatalogicMagellan1500 = 79,

		/// <summary>
		/// T-Max Manager
		/// </summary>
		TMaxManager = 84,

		/// <summary>
		/// Code Blue DP8210BGD
		/// </summary>
		CodeBlueDP8210BGD = 86,

		/// <summary>
		/// Roger PRT64
		/// </summary>
		RogerPRT64EM = 87,

		/// <summary>
		/// Roger PRT64
		/// </summary>
		RogerPRT64MF = 88,

		/// <summary>
		/// Roger PR80
		/// </summary>
		RogerPR80 = 89,

		/// <summary>
		/// HP Engage HSNNL03
		/// </summary>
		HPEngageHSNNL03 = 90,

		/// <summary>
		/// HP Engage CEM60D
		/// </summary>
		HPEngageCEM60D = 92,

		/// <summary>
		/// ACR 122U
		/// </summary>
		ACR122U = 50,

		/// <summary>
		/// ACR 1252U
		/// </summary>
		ACR1252U = 80,

		/// <summary>
		/// Zebra DS2208
		/// </summary>
		ZebraDS2208 = 82,

		/// <summary>
		/// Zebra SE4720
		/// </summary>
		ZebraSE4720 = 83,

		/// <summary>
		/// Generic HTTP relay
		/// </summary>
		GenericHttpRelay = 71,

		/// <summary>
		/// Generic serial relay
		/// </summary>
		GenericSerialRelay = 95,

		/// <summary>
		/// Yoko EP8280
		/// </summary>
		YokoEP8280 = 96,

		/// <summary>
		/// NewlandHR52
		/// </summary>
		NewlandHR52 = 93,

		/// <summary>
		/// NewlandFR40
		/// </summary>
		NewlandFR40 = 94,

		/// <summary>
		/// LORRIVEX Access 6100
		/// </summary>
		LORRIVEXAccess6100 = 97,

		/// <summary>
		/// IDTronic Info6000, second version
		/// </summary>
		IDTronicInfo6000_V2 = 98,

		/// <summary>
		/// LORRIVEX Writer
		/// </summary>
		LORRIVEXWriter = 99,

		/// <summary>
		/// LORRIVEX Writer 5305
		/// </summary>
		LORRIVEXWriter5305 = 100,

		/// <summary>
		/// LORRIVEX Writer 5360
		/// </summary>
		LORRIVEXWriter5360 = 101,

		/// <summary>
		/// LORRIVEX Writer 5361
		/// </summary>
		LORRIVEXWriter5361 = 102,

		/// <summary>
		/// Digitus 500 writer
		/// </summary>
		Digitus500 = 103,

		/// <summary>
		/// DT writer
		/// </summary>
		DT_Writer = 104,
	}
}
