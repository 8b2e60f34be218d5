namespace VelreVan.Board
{
    /// <summary>
    /// 墙上一块"队列 · 实时"—— 一条配置队列当前的立刻等待数(<b>service-level 口径</b>)。
    /// 与本地 <see cref="WallQueueRow.Waiting"/> 不同,这里是联行(<see cref="WallLiveConnector"/>)
    /// 直连 UC CCQM 内核现算的实时值:
    /// <para>· <see cref="Waiting"/>、<see cref="LongestWaitSec"/> = 按
    ///   <c>queue-service-level-count</c> 扣掉"<b>闲时已接为 0 秒</b>"的橙色桶后的真实"等待"
    ///   (耐心内闲时接起来、从未真等过的去掉);<see cref="TotalInQueue"/> 是不扣的今日累计入队。</para>
    /// <para>· <see cref="Staffed"/> = 实时在班业务代表数(<c>queue-service-level-staff</c>,
    ///   与 UC「<c>N/总数</c>」分子同口径);<see cref="Ready"/> = 可接(<c>available=Y</c>)坐席数。</para>
    /// 之所以用 service-level 口径而不是裸队列状态:armed 的"即时"队列(timeout≈0)上裸状态会把
    /// 二十几秒"坐席占线"误当成在等。
    /// 数据经 <see cref="WallLiveConnector"/> 分块一次拉回、按队列号切成每块一条;
    /// 由 <see cref="VelreVan.GroupStatsBoardService.RefreshLiveQueues"/> 与 <see cref="WallQueueRow"/> 的
    /// 本地快照按队列号对齐(覆盖其 <c>Waiting</c> / 最长等待,事件计数仍来自本地点表)。
    /// </summary>
    /// <param name="Queue">队列号(连接器流式数据中的 <c>queue</c> 字段)。</param>
    /// <param name="GroupExtension">所属组号(可空表示未识别)。</param>
    /// <param name="GroupName">组名(可空表示写板/模型 ini 里查无此组)。</param>
    /// <param name="Waiting">立刻等待数(service-level 口径,已扣闲时 0 秒桶)。</param>
    /// <param name="LongestWaitSec">最长等待秒数(同口径;CSV 的 <c>longest_wait_time</c> 由秒转换)。</param>
    /// <param name="Ready">可接(available=Y)坐席数(<c>queue-agent-stat</c> 的 <c>ready</c>)。</param>
    /// <param name="Staffed">实时在班业务代表数(<c>queue-service-level-staff</c>,与 UC 的 N/总数 分子同口径)。</param>
    public sealed record WallLiveQueue(string Queue, string? GroupExtension, string? GroupName,
        int Waiting, int LongestWaitSec, int Ready, int Staffed);
}
