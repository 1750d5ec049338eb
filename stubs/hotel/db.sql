create table Room (Id int primary key, Name nvarchar(50))
GO
insert into Room values (1, N'101')
