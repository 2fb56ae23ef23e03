-- 游戏入口
print("main")
