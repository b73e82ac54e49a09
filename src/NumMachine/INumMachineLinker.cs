/*
 * Number-plate machine link contract: get the plate text or photo for an id, plus start/stop of
 * the server.
 */
using parkMonitor.entity;
using System;
using System.Drawing;

namespace NumMachine
{
    public interface INumMachineLinker
    {
        String GetLicensePlate(int id); //获取车牌

        Image GetImage(int id); //获取照片

        void Start(); //启动服务器
        void Stop(); //停止服务器
    }
}
