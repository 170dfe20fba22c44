/*
 * Describes three meter models as data. Each model declares its channels as static ChannelDef
 * values and passes them, with a table of tag definitions, to its base constructor, then names
 * itself through Caption and, for the first two, ModelCode. Every tag gives the channel it belongs
 * to, a number, a short name, a description, a unit and a TagKind, and Current and Archive tags
 * also give a StdVar. The three tables use different tag classes (TagDef4L, TagDef4M and
 * DataTagDef6), so the same quantity is declared in each model's own form.
 */
namespace Galsanor.Meters {
	/// <summary>
	/// ТЕП-40: an older M4 meter of two pipes.
	/// </summary>
	public class TTEP_40 : Galsanor4L {
		/// <summary>
		/// These are static, so every instance of the model shares the same two channel objects,
		/// and each tag below refers to one of them.
		/// </summary>
		static readonly ChannelDef common = new ChannelDef("ОБЩ", 0, 1, "общие параметры", "общий");
		static readonly ChannelDef pipe = new ChannelDef("ТР", 1, 2, "трубопровод", "трубопровод");

		/// <summary>
		/// A TagDef4L tag takes one more hexadecimal number after the TagKind, a different one for
		/// each tag in this list; TagDef4M takes no such argument.
		/// </summary>
		public TTEP_40() : base(new[] { common, pipe }, new TagDef[] {
			new TagDef4L(common, 3, "ИД", "идентификатор", "", TagKind.Parameter, 0x000),
			new TagDef4L(common, 4, "СР", "сетевой номер", "", TagKind.Parameter, 0x010),
			new TagDef4L(common, 5, "ЧР", "расчётный час", "ч", TagKind.Parameter, 0x020),
			new TagDef4L(common, 8, "serial", "заводской номер", "", TagKind.Parameter, 0x030),
			new TagDef4L(common, 9, "devInfo", "версия", "", TagKind.Parameter, 0x040),
			new TagDef4L(common, 10, "model", "модель", "", TagKind.Parameter, 0x050),
			new TagDef4L(common, 60, "дата", "текущая дата", "", TagKind.Parameter, 0x060),
			new TagDef4L(common, 61, "время", "текущее время", "", TagKind.Parameter, 0x070),
			new TagDef4L(pipe, 30, "ду", "диаметр трубы", "мм", TagKind.Parameter, 0x200),
			new TagDef4L(pipe, 31, "ВП", "верхний предел расхода", "м3/ч", TagKind.Parameter, 0x210),
			new TagDef4L(pipe, 101, "Т", "температура", "°C", TagKind.Current, 0x400, StdVar.T),
			new TagDef4L(pipe, 102, "Р", "давление", "МПа", TagKind.Current, 0x404, StdVar.P),
		}) { }

		public override string Caption => "ТЕП-40";
		public override ushort ModelCode => 0x4040;
	}

	/// <summary>
	/// ПЕТ-45: an M4 meter with tagged parameters, two pipes and an hourly archive.
	/// </summary>
	public class TPET_45 : Galsanor4M {
		static readonly ChannelDef common = new ChannelDef("ОБЩ", 0, 1, "общие параметры", "общий");
		static readonly ChannelDef pipe = new ChannelDef("ТР", 1, 2, "трубопровод", "трубопровод");

		/// <summary>
		/// TagDef4M tags declare a value type instead: string for most parameters, byte[] and uint
		/// for two others, and float for current and archive values. Unlike TTEP_40, this table has
		/// a flow tag and an Archive tag.
		/// </summary>
		public TPET_45() : base(new[] { common, pipe }, new TagDef[] {
			new TagDef4M(common, 3, "ИД", "идентификатор", typeof(string), "", TagKind.Parameter),
			new TagDef4M(common, 4, "СР", "сетевой номер", typeof(string), "", TagKind.Parameter),
			new TagDef4M(common, 5, "ЧР", "расчётный час", typeof(string), "ч", TagKind.Parameter),
			new TagDef4M(common, 8, "serial", "заводской номер", typeof(string), "", TagKind.Parameter),
			new TagDef4M(common, 9, "devInfo", "версия", typeof(string), "", TagKind.Parameter),
			new TagDef4M(common, 10, "model", "модель", typeof(string), "", TagKind.Parameter),
			new TagDef4M(common, 18, "КСБД", "контрольная сумма БД", typeof(byte[]), "", TagKind.Parameter),
			new TagDef4M(common, 0x2023, "ЗАЩ", "защита от записи", typeof(uint), "", TagKind.Parameter),
			new TagDef4M(common, 60, "дата", "текущая дата", typeof(string), "", TagKind.Parameter),
			new TagDef4M(common, 61, "время", "текущее время", typeof(string), "", TagKind.Parameter),
			new TagDef4M(pipe, 30, "ду", "диаметр трубы", typeof(string), "мм", TagKind.Parameter),
			new TagDef4M(pipe, 31, "ВП", "верхний предел расхода", typeof(string), "м3/ч", TagKind.Parameter),
			new TagDef4M(pipe, 101, "Т", "температура", typeof(float), "°C", TagKind.Current, StdVar.T),
			new TagDef4M(pipe, 102, "Р", "давление", typeof(float), "МПа", TagKind.Current, StdVar.P),
			new TagDef4M(pipe, 103, "Q", "расход", typeof(float), "м3/ч", TagKind.Current, StdVar.Q),
			new TagDef4M(pipe, 200, "АЧ", "часовой архив расхода", typeof(float), "м3", TagKind.Archive, StdVar.V),
		}) { }

		public override string Caption => "ПЕТ-45";
		public override ushort ModelCode => 0x4545;
	}

	/// <summary>
	/// ГЕТ-60: an SPBus meter with two pipes, a consumer and an hourly archive.
	/// </summary>
	public class TGET_60 : Galsanor6 {
		/// <summary>
		/// The channel short names here are "0", "т" and "п", not the ones the two M4 models use.
		/// </summary>
		static readonly ChannelDef common = new ChannelDef("0", 0, 1, "общие параметры", "общий");
		static readonly ChannelDef pipe = new ChannelDef("т", 1, 2, "трубопровод", "трубопровод");
		static readonly ChannelDef consumer = new ChannelDef("п", 1, 1, "потребитель", "потребитель");

		/// <summary>
		/// The channels are passed in the order pipe, consumer, common, unlike the other models,
		/// and a third argument lists ContainerDefs.
		/// </summary>
		public TGET_60() : base(new[] { pipe, consumer, common }, new TagDef[] {
			new DataTagDef6(common, 8, "Устр", "устройство и версия", "", TagKind.Parameter),
			new DataTagDef6(common, 24, "СП", "схема подключения", "", TagKind.Parameter),
			new DataTagDef6(common, 25, "ЧР", "расчётный час", "ч", TagKind.Parameter),
			new DataTagDef6(common, 26, "РР", null, "", TagKind.Parameter, 0),
			new DataTagDef6(common, 26, "РР", null, "", TagKind.Parameter, 1),
			new DataTagDef6(common, 54, "БД", null, "", TagKind.Parameter, 0),
			new DataTagDef6(common, 54, "БД", null, "", TagKind.Parameter, 1),
			new DataTagDef6(common, 54, "БД", null, "", TagKind.Parameter, 6),
			new DataTagDef6(common, 60, "дата", "текущая дата", "", TagKind.Parameter),
			new DataTagDef6(common, 61, "время", "текущее время", "", TagKind.Parameter),
			new DataTagDef6(common, 99, "ИП", null, "", TagKind.Parameter, 0),
			new DataTagDef6(common, 99, "ИП", null, "", TagKind.Parameter, 1),
			new DataTagDef6(pipe, 30, "ду", "диаметр трубы", "мм", TagKind.Parameter),
			new DataTagDef6(pipe, 101, "Т", "температура", "°C", TagKind.Current, null, StdVar.T),
			new DataTagDef6(pipe, 102, "Р", "давление", "МПа", TagKind.Current, null, StdVar.P),
			new DataTagDef6(pipe, 200, "АЧ", "часовой архив объёма", "м3", TagKind.Archive, null, StdVar.V),
			new DataTagDef6(consumer, 40, "тип", "тип потребителя", "", TagKind.Parameter),
		}, new[] {
			new ContainerDef(common, 26, "РР", "режимы работы"),
			new ContainerDef(common, 54, "БД", "сведения о базе данных"),
			new ContainerDef(common, 99, "ИП", "идентификация прибора"),
		}) { }

		/// <summary>
		/// Only Caption is overridden here; unlike the other two models, no ModelCode is given.
		/// </summary>
		public override string Caption => "ГЕТ-60";
	}
}
