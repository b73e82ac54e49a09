using parkMonitor.model;
using System;

namespace WebServer
{
    public interface IWebServer { 


        /// <summary>
        /// Only Start reports an outcome, as a Boolean; the other members return nothing.
        /// </summary>
        Boolean Start(int port);
        void Stop();
        void ParkBooking(); // 人 -》 车
        void FetchBooking(); // 车 -》 人

        void bookParkRecord(); // 人 -》 车
        void bookFetchRecord(); // 车 -》 人
    }



}
