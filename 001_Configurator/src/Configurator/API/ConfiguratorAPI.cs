using System.Collections.Generic;
using Galsanor.Comms.Connections;
using Galsanor.Comms.Protocols;
using Galsanor.Meters;

namespace Configurator.API
{
    /// <summary>
    /// Returned by Attach; it holds the live protocol, the detected meter, and the identity and
    /// protection state read from it.
    /// </summary>
    public class ConnectionData
    {
        public Protocol protocol { get; set; }
        public Meter meter { get; set; }
        public string SerialNumber { get; set; }
        public string Id { get; set; }
        public bool IsProtected { get; set; }
    }

    /// <summary>
    /// A stateless facade: every method creates a fresh helper, so calls do not share any state
    /// between them.
    /// </summary>
    public class ConfiguratorAPI
    {
        /// <summary>
        /// Определяет метод сообщениия с прибором и возвращает структуру описания прибораЭ
        /// </summary>
        /// <param name="conn">Установленный контакт с прибором</param>
        /// <param name="ct">Тип связи с прибором</param>
        /// <param name="baud">Скорость, выбранная пользователем. Если значение NONE, скорость определяется автоматически</param>
        /// <param name="transitional">Транзитная линия</param>
        /// <param name="own">Сетевой номер коннектора на компьютере</param>
        /// <param name="dev">Сетевой номер устройства</param>
        /// <returns>Структура описания прибора</returns>
        public Meter DetectMeter(Connection conn, ConnectionBusType ct, BaudRate baud, bool transitional, int? own, int? dev)
        {
            return new AutoDetect().DetectMeter(conn, ct, baud, transitional, own, dev);
        }

        /// <summary>
        /// Прочитать метку
        /// </summary>
        /// <param name="conn">Установленный контакт с прибором</param>
        /// <param name="m">Класс-описатель данных, без привязки к устройству</param>
        /// <returns>Данные подключения к прибору</returns>
        public ConnectionData AttachToMeter(Meter m, Connection conn, bool transitional, int? own, int? dev)
        {
            return new AutoDetect().Attach(m, conn, transitional, own, dev);
        }

        /// <summary>
        /// Получить метки (структура описания прибора)
        /// </summary>
        /// <param name="m">Класс-описатель данных, без привязки к устройству</param>
        /// <returns></returns>
        public IEnumerable<Tag[]> GetDbTags(Meter m)
        {
            return TagListFiller.GetTagsIEnum(m);
        }

        /// <summary>
        /// Получить массив меток
        /// </summary>
        /// <param name="m">Класс-описатель данных, без привязки к устройству</param>
        /// <returns>Массив типа DataTag</returns>
        public DataTag[] GetDataTagsFromMeter(Meter m)
        {
            return TagListFiller.ConvertTagsToDataTagArray(this.GetDbTags(m));
        }

        /// <summary>
        /// Сохранить метки в файл
        /// </summary>
        /// <param name="m">Класс-описатель данных, без привязки к устройству</param>
        /// <param name="values">Значения</param>
        /// <param name="opers">Принадлежность к операторам</param>
        /// <param name="eus">Единицы измерения</param>
        /// <param name="tags">Метки</param>
        /// <param name="fileName">Имя файла</param>
        /// <returns></returns>
        public bool SaveFile(Meter m, string[] values, bool[] opers, string[] eus, Tag[] tags, string fileName, string description, string serial, string id)
        {
            return new ConfiguratorFile().SaveXmlDoc(m, tags, values, opers, eus, fileName, description, serial, id);
        }

        /// <summary>
        /// Получить структура описания прибора для файла
        /// </summary>
        /// <param name="fileName">Имя файла</param>
        /// <returns>Класс-описатель данных, без привязки к устройству</returns>
        public Meter GetMeterFromFile(string fileName)
        {
            return new ConfiguratorFile().GetMeterFromFile(fileName);
        }

        /// <summary>
        /// Получить значения идентификатора и серийного номера прибора из файла
        /// </summary>
        /// <param name="fileName">Имя файла</param>
        public (string, string) GetIdAndSerialFromFile(string fileName)
        {
            return new ConfiguratorFile().GetIdAndSerialFromFile(fileName);
        }

        /// <summary>
        /// Прочитать значения меток из файла
        /// </summary>
        /// <param name="m">Класс-описатель данных, без привязки к устройству</param>
        /// <param name="tags">Метки</param>
        /// <param name="fileName">Имя файла</param>
        /// <returns>Три массива значений</returns>
        public (string[], bool[], string[]) ReadFile(Meter m, Tag[] tags, string fileName)
        {
            // The meter argument is not passed on; values are matched only through the tags and
            // the file.
            return new ConfiguratorFile().ReadXmlDoc(tags, fileName);
        }

        /// <summary>
        /// Получить структура описания прибора M4 (не ЛОГИКЕ!)
        /// </summary>
        /// <param name="fileName">Имя файла</param>
        /// <returns>Класс-описатель данных, без привязки к устройству</returns>
        public Meter GetMeterFromFileOld4(string fileName)
        {
            return new ConfiguratorFileOld4().GetMeterFromFile(fileName);
        }
        /// <summary>
        /// Получить серийный номер из файла для M4 (не ЛОГИКЕ!)
        /// </summary>
        /// <param name="fileName">Имя файла</param>
        /// <returns>Серийный номер</returns>
        public string GetSerialNumberFromFileOld4(string fileName)
        {
            return new ConfiguratorFileOld4().GetSerialNumberFromFile(fileName);
        }

        /// <summary>
        /// Прочитать значения меток из файла для M4 (не ЛОГИКЕ!)
        /// </summary>
        /// <param name="m">Класс-описатель данных, без привязки к устройству</param>
        /// <param name="tags">Метки</param>
        /// <param name="fileName">Имя файла</param>
        /// <returns>Два массива значений</returns>
        public (string[], bool[]) ReadFileOld4(Meter m, Tag[] tags, string fileName)
        {
            // The meter argument is not used here; reading depends only on the tags and the file.
            return new ConfiguratorFileOld4().ReadDoc(tags, fileName);
        }

        /// <summary>
        /// Получить массив строк
        /// </summary>
        /// <param name="m">Класс-описатель данных, без привязки к устройству</param>
        /// <returns>Массив строк</returns>
        public IEnumerable<DataRow> GetTableRowsArray(Meter m)
        {
            return GetDbTags(m).GetEnumRows(m);
        }

        /// <summary>
        /// Записать метку
        /// </summary>
        /// <param name="m">Класс-описатель данных, без привязки к устройству</param>
        /// <param name="protocol">Подключение</param>
        /// <param name="dt">Свойства метки</param>
        /// <param name="newValue">Новое значение (для записи) метки</param>
        /// <param name="oper">Принадлежность к оператору</param>
        /// <returns></returns>
        public string WriteTag(Meter m, Protocol protocol, DataTag dt, string newValue, bool? oper, bool transitional, int? own, int? dev)
        {
            return new ReadWriteParameters().WriteTag(m, protocol, dt, newValue, oper, transitional, own, dev);
        }

        /// <summary>
        /// Прочитать метки
        /// </summary>
        /// <param name="protocol">Подключение</param>
        /// <param name="m">Класс-описатель данных, без привязки к устройству</param>
        /// <param name="vtags">Метки</param>
        /// <param name="canUseCache">Разрешить использование кэша</param>
        /// <param name="transitional">Транзитная линия</param>
        /// <param name="own">Сетевой номер коннектора на компьютере</param>
        /// <param name="dev">Сетевой номер устройства</param>
        public void RefreshTags(Protocol protocol, Meter m, DataTag[] vtags, bool canUseCache, bool transitional, int? own, int? dev)
        {
            // The transitional flag and the own/dev numbers must match the ones used at attach, or
            // the request goes to a different network address.
            new ReadWriteParameters().RefreshTags(protocol, m, vtags, canUseCache, transitional, own, dev);
        }

        /// <summary>
        /// Прочитать метку
        /// </summary>
        /// <param name="protocol">Подключение</param>
        /// <param name="m">Класс-описатель данных, без привязки к устройству</param>
        /// <param name="vtag">Метка</param>
        /// <param name="canUseCache">Разрешить использование кэша</param>
        /// <param name="transitional">Транзитная линия</param>
        /// <param name="own">Сетевой номер коннектора на компьютере</param>
        /// <param name="dev">Сетевой номер устройства</param>
        public void RefreshTag(Protocol protocol, Meter m, DataTag vtag, bool canUseCache, bool transitional, int? own, int? dev)
        {
            new ReadWriteParameters().RefreshTag(protocol, m, vtag, canUseCache, transitional, own, dev);
        }

        /// <summary>
        /// Получить информацию об устройстве
        /// </summary>
        /// <param name="m">Класс-описатель данных, без привязки к устройству</param>
        /// <param name="conn">Подключение</param>
        /// <param name="MeterID">Идентификатор прибора</param>
        /// <param name="transitional">Транзитная линия</param>
        /// <param name="own">Сетевой номер коннектора на компьютере</param>
        /// <param name="dev">Сетевой номер устройства</param>
        /// <returns>Строка информации</returns>
        public string GetDeviceInfo(Meter m, Protocol conn, string MeterID, bool transitional, int? own, int? dev)
        {
            return DeviceInfo.GetDeviceInfo(m, conn, MeterID, transitional, own, dev);
        }

        /// <summary>
        /// Получить версию устройства
        /// </summary>
        /// <param name="m">Класс-описатель данных, без привязки к устройству</param>
        /// <param name="conn">Подключение</param>
        /// <param name="MeterID">Идентификатор прибора</param>
        /// <param name="transitional">Транзитная линия</param>
        /// <param name="own">Сетевой номер коннектора на компьютере</param>
        /// <param name="dev">Сетевой номер устройства</param>
        public string[] GetDeviceVersion(Meter m, Protocol conn, string MeterID, bool transitional, int? own, int? dev)
        {
            return DeviceInfo.Get099Param(m, conn, MeterID, transitional, own, dev);
        }

        /// <summary>
        /// Получить режимы работы устройства
        /// </summary>
        /// <param name="m">Класс-описатель данных, без привязки к устройству</param>
        /// <param name="conn">Подключение</param>
        /// <param name="MeterID">Идентификатор прибора</param>
        /// <param name="transitional">Транзитная линия</param>
        /// <param name="own">Сетевой номер коннектора на компьютере</param>
        /// <param name="dev">Сетевой номер устройства</param>
        public string[] GetDeviceOperatingMode(Meter m, Protocol conn, string MeterID, bool transitional, int? own, int? dev)
        {
            return DeviceInfo.Get026Param(m, conn, MeterID, transitional, own, dev);
        }

        /// <summary>
        /// Получить режимы защит
        /// </summary>
        /// <param name="m">Класс-описатель данных, без привязки к устройству</param>
        /// <param name="conn">Подключение</param>
        /// <param name="MeterID">Идентификатор прибора</param>
        /// <param name="transitional">Транзитная линия</param>
        /// <param name="own">Сетевой номер коннектора на компьютере</param>
        /// <param name="dev">Сетевой номер устройства</param>
        public string[] GetDeviceProtection(Meter m, Protocol conn, string MeterID, bool transitional, int? own, int? dev)
        {
            return DeviceInfo.Get008Param(m, conn, MeterID, transitional, own, dev);
        }
    }
}
