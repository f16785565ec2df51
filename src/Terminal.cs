/*
 * Runs a serial session with a device as a four-state machine and sends a ByteFile to it in
 * chunks. A 100 ms System.Timers.Timer calls OnTimedEvent, which rescans ports in default_status
 * and otherwise counts silent ticks until a timeout drops back to default_status. Serial
 * DataReceived events, or timer polling under Mono, call data_received_host, which parses frames
 * with Packet and advances the state. The first scanned port that delivers a connect frame becomes
 * mainPort, and the other ports are closed. Once loadStatus is start, the link moves to 115200
 * baud, each ready or received reply sends the next chunk, and after the last chunk it sends
 * end_session, returns to 9600 baud and waits for a final connect frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Threading;
using System.Timers;

namespace com_terminal
{
    public class Terminal
    {
        /// <summary>
        /// Order of a normal run: default_status, device_found, receive_data_115200,
        /// wait_final_res, then back to device_found on success. Any error returns to
        /// default_status.
        /// </summary>
        public enum Status
        {
            /// <summary>
            /// пульт не найден, ждем инициализации
            /// </summary>
            default_status,
            /// <summary>
            /// пульт найден, режим ожидания начала прошивки
            /// </summary>
            device_found,
            /// <summary>
            /// быстрый режим, прошивка идет
            /// </summary>
            receive_data_115200,
            /// <summary>
            /// ожидает финального ответа device
            /// </summary>
            wait_final_res
        }

        /// <summary>
        /// Only set_status writes this field in this class, and only to wait. data_received_host
        /// and OnTimedEvent send file data and count load time only when it is start.
        /// </summary>
        public enum LoadStatus
        {
            wait,
            start
        }

        /// <summary>
        /// Every log line, label and button change goes through this form.
        /// </summary>
        private MainForm mainForm;

        /// <summary>
        /// Re-entry guard for OnTimedEvent. It is static, so it is shared by every Terminal
        /// instance.
        /// </summary>
        private static int threadCountInTimer = 0;
        /// <summary>
        /// кол-во попыток пульта прочитать данные от устройства
        /// </summary>
        private static int waitCountToDevice = 0;
        /// <summary>
        /// каждый тик проверяет соединение, состояние COM-порта
        /// </summary>
        private static int timeTick = 100;
        /// <summary>
        /// время прошивки в тиках
        /// </summary>
        private static int timeLoad = 0;
        /// <summary>
        /// ожидание устройства увеличивает счетчик
        /// </summary>
        /// <returns></returns>
        private int waitDevice()
        {
            // The first call after a reset returns 0 and each later call adds 100. In device_found
            // the 1000 ms limit is therefore passed on the 12th silent tick, which returns 1100.
            Interlocked.Increment(ref waitCountToDevice);
            return (waitCountToDevice - 1) * timeTick;
        }
        /// <summary>
        /// устройство ответило на запрос, сброс счетчика ожидания
        /// </summary>
        private void deviceResponded()
        {
            waitCountToDevice = 0;
        }

        /// <summary>
        /// записать и ждать отклика
        /// </summary>
        /// <param name="data"></param>
        private void WriteAndWaitEcho(byte[] data)
        {
            // The handler is detached so that the echoed bytes are read here instead of being
            // parsed as an incoming frame.
            mainPort.DataReceived -= data_received_host;
            // The write is not awaited; the loop below detects completion by polling BytesToRead.
            mainPort.BaseStream.WriteAsync(data, 0, data.Length);
            UInt32 i = 0;
            // Spins for up to a billion iterations until at least as many bytes as were sent are
            // waiting. The limit is an iteration count, not a time.
            while (mainPort.BytesToRead < data.Length && i < 1000000000) { i++; }
            // Reads everything waiting. If a device reply has already arrived behind the echo it
            // is consumed here too, and the comparison below then logs no echo.
            int bytesReaded = mainPort.BytesToRead;
            byte[] resultEcho = new byte[bytesReaded];
            mainPort.Read(resultEcho, 0, bytesReaded);
            print_log("тиков ожидания echo = " + i);
            // The echo matches only if it has exactly the sent length and content; either way the
            // method carries on.
            if (resultEcho.SequenceEqual(data))
            {
                print_log(" find echo\n");
            }
            else
            {
                print_log(" no echo\n");
            }
            // Re-attaches the same handler that was removed above, so the port keeps a single
            // subscription.
            mainPort.DataReceived += new SerialDataReceivedEventHandler(data_received_host);
            return;
        }
        
        /// <summary>
        /// список имен всех портов доступных
        /// </summary>
        private string[] portsNames = new string[] { };

        /// <summary>
        /// порт к которому подключено стм
        /// </summary>
        private SerialPort mainPort = new SerialPort();

        /// <summary>
        /// список всех сканируемых портов
        /// </summary>
        private List<SerialPort> scanedPorts = new List<SerialPort>();

        /// <summary>
        /// Stopped and restarted around baud-rate changes and the final success handling so that no
        /// tick runs in between.
        /// </summary>
        public System.Timers.Timer mainTimer;

        /// <summary>
        /// коструктор
        /// </summary>
        /// <param name="form"></param>
        public Terminal(MainForm form)
        {
            mainForm = form;
            // With AutoReset on, Elapsed fires every 100 ms on thread-pool threads, which is why
            // OnTimedEvent guards against overlapping runs. Scanning begins right after
            // construction.
            mainTimer = new System.Timers.Timer(timeTick);
            mainTimer.Elapsed += OnTimedEvent;
            mainTimer.AutoReset = true;
            mainTimer.Start();
        }

        /// <summary>
        /// закрывает все порты кроме указанного
        /// по умолчанию закрывает все
        /// </summary>
        /// <param name="spec_port"></param>
        private void closePorts(string spec_port = "All") {
            // Passing a port name keeps that port open; the default "All" closes every scanned
            // port.
            // закрытые порты убираются из списка; lock не дает сканированию добавлять порты в это время
            lock (scanedPorts)
            {
                // With the default argument mainPort is closed as well, because it was taken from
                // this list.
                foreach(SerialPort port in scanedPorts) {
                    if (port.PortName.Equals(spec_port) == false) {
                        if (port.IsOpen == true)
                        {
                            port.Close();
                        }
                    }
                }
                // Entries are removed after the loop, since removing inside foreach would throw.
                // Any port not open is dropped, including a named one that was already closed.
                scanedPorts.RemoveAll(port => port.IsOpen == false);
            }
        }

        /// <summary>
        /// пакет который отсылаем устройству и файл который пришлем с пакетов на устройство
        /// </summary>
        public ByteFile sendedFile;

        /// <summary>
        /// флаг сообщает о том что мы начали прошивку
        /// но еще не получили пакет 115200
        /// нужен для обработки пакета 115200_RD для него это особый случай
        /// </summary>
        private bool isLoading;

        /// <summary>
        /// статус работы терминала
        /// </summary>
        private Status status;
        
        /// <summary>
        /// сосотяние прошивки
        /// </summary>
        public LoadStatus loadStatus;


        public void set_status(Status s)
        {
            // The new state is stored before the GUI updates, so handlers running concurrently
            // already see it.
            status = s;
            print_log("set status " + status.ToString() + "\n");
            // сбрасываем счетчик неудачных ожиданий движению вперед
            Interlocked.Exchange(ref waitCountToDevice, 0);
            // обновляем gui
            if (s == Status.default_status)
            {
                isLoading = false;
                timeLoad = 0;
                mainForm.update_device_info(new DeviceInfo());
                // Closes every scanned port, mainPort included; emptying portsNames below makes
                // the next tick reopen all current ports.
                closePorts();
                mainForm.set_button_load_text("Загрузить");
                mainForm.update_timer_log("Пульт не подключен");
                portsNames = new string[] { };
                loadStatus = LoadStatus.wait;
            }
            else if (s == Status.device_found)
            {
                // Clears the load time. On success the elapsed time has already been shown before
                // this state is set.
                timeLoad = 0;
                loadStatus = LoadStatus.wait;
                mainForm.set_button_load_text("Загрузить");
                if (!isLoading)
                {
                    mainForm.update_timer_log("Пульт подключен");
                }
            }
            else if (s == Status.receive_data_115200)
            {
                mainForm.update_timer_log("Прошивка идет:  0 сек");
                deviceResponded();
            }
            else if (s == Status.wait_final_res)
            {

            }
            else
            {
                // A value outside the four states shows a message and closes the form.
                System.Windows.Forms.MessageBox.Show(status.ToString() + " неизвестный статус. Приложение завершит работу set_status.\n");
                mainForm.Close();
            }
        }
        
        private void scan_ports_and_search_0x55()
        {
            string[] ports = SerialPort.GetPortNames();
            // SequenceEqual is order-sensitive, so the same ports reported in a different order
            // also count as a change and trigger a rescan.
            bool portsChanged = (portsNames.SequenceEqual(ports) == false);
            if (portsChanged) // подключение нового устройства
            {
                closePorts();
                portsNames = ports;
                // порт, приславший 0x55 во время сканирования, закроет остальные (closePorts) после него
                lock (scanedPorts)
                {
                    foreach (var portName in portsNames)
                    {
                        // Scanning runs at 9600 baud, 8 data bits, no parity, one stop bit;
                        // data_received_host raises the rate only after a load starts.
                        SerialPort port = new SerialPort(portName, 9600, Parity.None, 8, StopBits.One);
                        try
                        {
                            // перед работой необходимо открыть порт
                            port.Open();
                            // подписываемся на событие прихода данных в порт
                            port.DataReceived += new SerialDataReceivedEventHandler(data_received_host);
                            // Only ports that opened are tracked. A port that failed is tried
                            // again only when the port list changes again.
                            scanedPorts.Add(port);
                        }
                        catch(Exception e)
                        {
                            print_log("не удалось откртыть порт. " + e.Message + "\n");
                        }
                    }
                }
            }
        }
        /// <summary>
        /// обработка входящих пакетов, узнать new device может только в status default_status
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void data_received_host(object sender, SerialDataReceivedEventArgs e)
        {
            // Called with a port either from the DataReceived event or from OnTimedEvent polling,
            // which passes null for e; e is never read.
            SerialPort port = (SerialPort)sender;
            int data_from_seral_port_size = port.BytesToRead;
            if (data_from_seral_port_size == 0)
            {
                print_log("пришло пустое сообщение, status = " + status.ToString());
                return;
            }
            byte[] data_from_serial_port = new byte[data_from_seral_port_size];
            // Reads whatever is waiting at this moment. A frame split across two reads fails to
            // parse and drops the session to default_status.
            port.Read(data_from_serial_port, 0, data_from_seral_port_size);
            print_log(BitConverter.ToString(data_from_serial_port) + " " + port.PortName + "\n");
            try
            {
                // Any malformed frame in the buffer throws into the catch below, so nothing from
                // this read is acted on.
                List<Packet> packets = Packet.createPackets(data_from_serial_port);
                if (packets.Count > 1)
                {
                    print_log("Пришло " + packets.Count + " пакетов одновременно\n");
                }
                // Only the last frame drives the state machine; earlier frames in the same buffer
                // are just counted in the log.
                Packet packet = packets[packets.Count - 1];
                if (status == Status.default_status)
                {
                    if (packet.Command() == PacketCommand.connect)
                    {
                        mainForm.update_device_info(new DeviceInfo(packet.getData()));
                        // The port that delivered connect becomes mainPort; its data is handed to
                        // DeviceInfo before the other ports are closed.
                        mainPort = port;
                        closePorts(mainPort.PortName);
                        print_log("пакет 0x55 принят успешно\n");
                        set_status(Status.device_found);
                    }
                    else
                    {
                        // During scanning, any other frame leads through the catch to
                        // set_status(default_status). That closes every scanned port, and the next
                        // tick opens them all again.
                        throw new Exception("пакет 0x55 не принят\n");
                    }
                }
                else if (status == Status.device_found)
                {
                    if (packet.Command() == PacketCommand.connect)
                    {
                        // Without this reset the device_found timeout in OnTimedEvent fires after
                        // about 1.2 s. Frames other than connect neither reset it nor throw.
                        deviceResponded();
                        mainForm.update_device_info(new DeviceInfo(packet.getData()));
                    }
                    // хотим прошивать
                    if (loadStatus == LoadStatus.start)
                    { 
                        // выбрать 115200 strategy
                        isLoading = true;
                        // пишем type fast и ожидаем echo
                        byte[] sendedbytes = Packet.createSendPacket(PacketCommand.ready_receive_data, new byte[0]);
                        // The timer is stopped so that no tick runs while the state, the echo and
                        // the baud rate change. The state switches before the write, and the rate
                        // changes only after the echo has been read at 9600 and 150 ms have
                        // passed.
                        mainTimer.Stop();
                        set_status(Status.receive_data_115200);
                        WriteAndWaitEcho(sendedbytes);
                        System.Threading.Thread.Sleep(150);
                        mainPort.BaudRate = 115200;
                        mainTimer.Start();
                    }
                }
                else if (status == Status.receive_data_115200)
                {
                    // особый случай на запуск, device может в этой ситуации начать передачу файла
                    // надо просто дать команду не ready_receive_data
                    if (loadStatus == LoadStatus.wait && packet.Command() == PacketCommand.ready_receive_data)
                    {
                        print_log("пакет 0x02_115200 принят успешно, отсылаю 0x02_115200\n");
                        byte[] sendedbytes = Packet.createSendPacket(PacketCommand.ready_receive_data, new byte[0]);
                        WriteAndWaitEcho(sendedbytes);
                    }
                    else if (loadStatus == LoadStatus.start && (packet.Command() == PacketCommand.ready_receive_data
                        || packet.Command() == PacketCommand.recieved_data))
                    {
                        // Both ready and received replies are answered with the next chunk, so
                        // each device reply moves the transfer one chunk forward.
                        if (packet.Command() == PacketCommand.recieved_data)
                        {
                            print_log("пакет 0x03_115200 принят успешно, данные переданы успешно\n");
                        }
                        byte[] data = sendedFile.getNextPacket();
                        if (data.Length != 0)
                        {
                            byte[] sendedbytes = Packet.createSendPacket(PacketCommand.send_data, data);
                            print_log("send " + BitConverter.ToString(sendedbytes) + "\n");
                            print_log(sendedFile.wasPackets() + " was packets\n");
                            WriteAndWaitEcho(sendedbytes);
                        }
                        else
                        {
                            // data is empty here, so end_session goes out as a bare 7-byte frame.
                            byte[] sendedbytes = Packet.createSendPacket(PacketCommand.end_session, data);
                            print_log("end packet\n");
                            WriteAndWaitEcho(sendedbytes);
                            // The file position is reset for the next load, and the baud rate goes
                            // back to 9600 with the timer stopped, matching the rate used for
                            // scanning.
                            sendedFile.reset();
                            mainTimer.Stop();
                            mainPort.BaudRate = 9600;
                            mainTimer.Start();
                            // если устройство не начнет передавать нам, то это точно имя ошибкой о чем даже скажем в OnTimedEvent
                            set_status(Status.wait_final_res);
                        }
                    }
                    else
                    {
                        // Any other frame during the load aborts it through the catch below.
                        throw new Exception("пакет 0x03_115200 не принят или данные не приняты успешно\n");
                    }
                    // Refreshes the 5 s load timeout after every frame handled in this state.
                    deviceResponded();
                }
                else if (status == Status.wait_final_res)
                {
                    // Only connect ends the final wait; other frames are ignored, and the 30 s
                    // timeout keeps running.
                    if (packet.Command() == PacketCommand.connect)
                    {
                        deviceResponded();
                        print_log("Прошивка завершена успешно\n");
                        mainForm.update_device_info(new DeviceInfo(packet.getData()));
                        mainTimer.Stop();
                        // Rounds ticks to whole seconds: 123 ticks give 123 * 0.1 + 0.5 = 12.8,
                        // which truncates to 12.
                        mainForm.update_timer_log("Прошивка завершена успешно за " + ((uint)(timeLoad * ((double)timeTick / 1000) + 0.5)) + " сек");
                        set_status(Status.device_found);
                        mainTimer.Start();
                    }
                }
                else
                {
                    // A status outside the four states resets the session.
                    print_log("unknown status in data_received_host\n");
                    set_status(Status.default_status);
                }
            }
            catch (Exception except)
            {
                // Any exception from parsing, sending or a missing sendedFile ends up here, and
                // every failure resets the session.
                print_log(except.Message + " не удалось считать кадр\n");
                if (status == Status.wait_final_res) { print_log("Прошивка не удалась\n"); }
                set_status(Status.default_status);
                // Written after set_status so that the error text replaces the not-connected text
                // set_status just showed.
                mainForm.update_timer_log("Ошибка");
            }
        }

        /// <summary>
        /// добавляет в лог
        /// </summary>
        /// <param name="s"></param>
        private void print_log(String s)
        {
            // Called from both timer and serial event threads.
            mainForm.print_log(s);
        }

        /// <summary>
        /// каждый timeTick запускается обработчик
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private void OnTimedEvent(object source, ElapsedEventArgs e)
        {
            // The increment and the check together let only one tick body run at a time; a tick
            // that finds another still running undoes its increment and returns.
            Interlocked.Add(ref threadCountInTimer, 1);
            // если код выполняется дважды одновременно, то это плохо
            if (threadCountInTimer > 1)
            {
                Interlocked.Add(ref threadCountInTimer, -1);
                print_log("Предыдущий запуск таймера не успел закончиться\n");
                return;
            }

            // SerialPort в Mono не вызывает DataReceived, поэтому порты читаются по таймеру
            if (Type.GetType("Mono.Runtime") != null)
            {
                // ToList takes a snapshot, because closePorts can remove ports while this loop
                // runs.
                foreach (SerialPort port in scanedPorts.ToList())
                {
                    if (port.IsOpen && port.BytesToRead > 0) { data_received_host(port, null); }
                }
            }

            // The load button appears once a device has been found and hides again in
            // default_status.
            mainForm.set_button_load_visible(status != Status.default_status);

            if (status == Status.default_status)
            {
                // Ports are reopened only when the system port list changes, so repeated ticks
                // with the same ports do nothing.
                scan_ports_and_search_0x55();
            }
            else if (status == Status.device_found)
            {
                int time = waitDevice();
                if (time > 1000)
                {
                    set_status(Status.default_status);
                    print_log("device не отвечал более 1 секунды");
                }
            }
            else if (status == Status.receive_data_115200)
            {
                if (loadStatus == LoadStatus.start)
                {
                    // Load time counts only after start; before that the label shows that the file
                    // is awaited.
                    Interlocked.Increment(ref timeLoad);
                    // PadLeft keeps the seconds at least two characters wide, for example " 5 сек"
                    // and "12 сек".
                    mainForm.update_timer_log("Прошивка идет: " + ((uint)(timeLoad * ((double)timeTick / 1000) + 0.5)).ToString().PadLeft(2, ' ') + " сек");
                }
                else { mainForm.update_timer_log("Ожидание загрузки файла"); }
                int time = waitDevice();
                // The 5000 ms limit is passed on the 52nd tick without a handled frame, roughly
                // 5.1 s.
                if (time > 5000)
                {
                    print_log("device не отвечает более 5 секунд\n");
                    set_status(Status.default_status);
                    mainForm.update_timer_log("Ошибка");
                }
            }
            else if (status == Status.wait_final_res)
            {
                // Ticks keep adding to the load time while the final answer is awaited, so the
                // reported duration includes this wait.
                Interlocked.Increment(ref timeLoad);
                int time = waitDevice();
                mainForm.update_timer_log("Прошивка идет: " + ((uint)(timeLoad * ((double)timeTick / 1000) + 0.5)).ToString().PadLeft(2, ' ') + " сек");
                // Passed on the 302nd silent tick, about 30 s after end_session was sent.
                if (time > 30000)
                {
                    print_log("Прошивка не удалась\n");
                    set_status(Status.default_status);
                    mainForm.update_timer_log("Ошибка");
                }
            }
            else
            {
                // Unlike set_status, an unknown status here shows a message but leaves the form
                // open.
                System.Windows.Forms.MessageBox.Show(status.ToString() + " неизвестный статус OnTimedEvent.\n");
            }
            // Releases the guard so that the next tick can run its body.
            Interlocked.Add(ref threadCountInTimer, -1);
            return;
        }
    }
}
